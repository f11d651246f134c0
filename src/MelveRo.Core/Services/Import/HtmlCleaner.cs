using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace MelveRo.Core.Services.Import;

/// <summary>ينظّف وصف المنتج المستورد: يزيل السكربتات والأنماط والصور، ويحوّل العناوين إلى فقرات
/// عريضة، ثم يعيد بناء HTML بسيط من فقرات نصّية دون أي أنماط.</summary>
public static class HtmlCleaner
{
    private const RegexOptions Opt = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    private const string HStart = "@@HSTART@@";
    private const string HEnd = "@@HEND@@";

    public static string Clean(string html)
    {
        if (string.IsNullOrWhiteSpace(html)) return "";

        string s = html;
        s = Regex.Replace(s, @"<(script|style)[^>]*>.*?</\1>", "", Opt);
        s = Regex.Replace(s, @"<img[^>]*>", "", Opt);
        // فقرات <p> بصنف عنوان (h1..h6) تُعامل كعناوين؛ سطر جديد داخل العنوان يبقى مسافة فيه
        static string Heading(Match m) => $"\n{HStart}{Regex.Replace(m.Groups[1].Value, @"<br\s*/?>", " ", Opt)}{HEnd}\n";
        s = Regex.Replace(s, @"<p[^>]*class=""[^""]*h[1-6][^""]*""[^>]*>(.*?)</p>", Heading, Opt);
        s = Regex.Replace(s, @"<h[1-6][^>]*>(.*?)</h[1-6]>", Heading, Opt);
        s = Regex.Replace(s, @"</(td|th)>", " ", Opt);
        s = Regex.Replace(s, @"<br\s*/?>", "\n", Opt);
        s = Regex.Replace(s, @"</(p|div|li|tr|h[1-6]|ul|ol|table)>", "\n", Opt);
        s = Regex.Replace(s, @"<[^>]+>", "");
        s = WebUtility.HtmlDecode(s);

        var lines = s.Split('\n').Select(l => Regex.Replace(l, @"[^\S\n]+", " ").Trim())
                     .Where(l => l.Length > 0).ToList();

        var sb = new StringBuilder();
        foreach (var raw in lines)
        {
            bool isH = raw.StartsWith(HStart) && raw.EndsWith(HEnd);
            string t = raw.Replace(HStart, "").Replace(HEnd, "").Trim();
            if (t.Length == 0) continue;
            if (isH) sb.Append("<p><strong>").Append(Escape(t)).Append("</strong></p>");
            else sb.Append("<p>").Append(Escape(t)).Append("</p>");
        }
        return sb.ToString();
    }

    private static string Escape(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
}
