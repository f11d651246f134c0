/*
 * Appends timestamped lines to a log file, running every message through Scrub so credential-like
 * values in query strings and JSON, plus bare license-key and JWT-shaped strings, become the
 * Redacted marker. One lock, Gate, serializes appends, rotation and the rewrite of existing logs.
 * Before each append, Rotate moves a file that has reached MaxBytes to a single ".1" backup.
 * LogException logs through Log, then hands the exception to the optional ExceptionSink.
 */
namespace MelveRo.Core.Services;

using System.Text.RegularExpressions;

public static class Logger
{
    /// <summary>
    /// Group 1 keeps the "?" or "&amp;", any parameter name containing key, token, secret, password
    /// variants or pwd (case-insensitive), and "=". Only the value is replaced, up to the next
    /// &amp;, whitespace, quote or angle bracket: "?api_key=abc&amp;x=1" becomes "?api_key=" plus
    /// the marker plus "&amp;x=1".
    /// </summary>
    private static readonly Regex SensitiveQuery =
        new(@"(?i)([?&][A-Za-z0-9_\-]*(?:key|token|secret|passwo?r?d|pwd)[A-Za-z0-9_\-]*=)[^&\s""'<>]+",
            RegexOptions.Compiled);
    /// <summary>
    /// Matches only quoted string values, so a numeric value under a matching name is left as is.
    /// </summary>
    private static readonly Regex SensitiveJson =
        new(@"(?i)(""[A-Za-z0-9_\-]*(?:key|token|secret|passwo?r?d|pwd)[A-Za-z0-9_\-]*""\s*:\s*"")[^""]+",
            RegexOptions.Compiled);
    private static readonly Regex BareLicenseKey =
        new(@"\bMTSM(?:-[A-Za-z0-9]{3,6}){3,}\b", RegexOptions.Compiled);
    private static readonly Regex BareJwt =
        new(@"\beyJ[A-Za-z0-9_\-]{8,}\.[A-Za-z0-9_\-]{8,}(?:\.[A-Za-z0-9_\-]+)?", RegexOptions.Compiled);
    private const string Redacted = "«محجوب»";

    public static string Scrub(string message)
    {
        if (string.IsNullOrEmpty(message))
        {
            return message ?? "";
        }

        // The name-keeping patterns run first via "$1"; the bare patterns then replace their whole
        // match.
        var text = SensitiveQuery.Replace(message, "$1" + Redacted);
        text = SensitiveJson.Replace(text, "$1" + Redacted);
        text = BareLicenseKey.Replace(text, Redacted);
        return BareJwt.Replace(text, Redacted);
    }

    private static readonly object Gate = new();
    private static string? _logPath;
    private static string LogPath => _logPath ??= AppPaths.File("log.txt");
    public static string FilePath => LogPath;
    private const long MaxBytes = 1_000_000;
    public static Action<string, Exception?>? ExceptionSink;

    public static void Log(string message)
    {
        try
        {
            lock (Gate)
            {
                Rotate();
                File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {Scrub(message)}{Environment.NewLine}");
            }
        }
        catch
        {
            // غير حرج.
        }
    }

    /// <summary>يمرّ على ملفات السجل الموجودة على الجهاز (log.txt و log.txt.1) ويطبّق عليها نفس فلتر الإخفاء. كل ملف في try مستقل: ملف مقفول يتخطّى من غير ما يبوّظ الباقي.</summary>
    public static void ScrubExistingLogs()
    {
        lock (Gate)
        {
            foreach (var path in new[] { LogPath, LogPath + ".1" })
            {
                try
                {
                    if (!File.Exists(path))
                    {
                        continue;
                    }
                    var raw = File.ReadAllText(path);
                    var clean = Scrub(raw);
                    if (string.Equals(raw, clean, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    // الكتابة في ملف مؤقت ثم استبدال الأصلي بدل الكتابة فوقه مباشرة.
                    var tmp = path + ".scrub.tmp";
                    File.WriteAllText(tmp, clean);
                    File.Replace(tmp, path, null);
                }
                catch
                {
                    // ملف عليه قفل / غير موجود — غير حرج.
                }
            }
        }
    }

    public static void LogException(string context, Exception ex)
    {
        Log($"خطأ [{context}] {ex.GetType().Name}: {ex.Message}{Environment.NewLine}{ex.StackTrace}");
        try
        {
            // The sink runs after the line is written, and its exceptions are swallowed.
            ExceptionSink?.Invoke(context, ex);
        }
        catch
        {
            // غير حرج.
        }
    }

    private static void Rotate()
    {
        try
        {
            var info = new FileInfo(LogPath);
            // The size is checked before the append, so 999,999 bytes stays put and 1,000,000
            // rotates.
            if (!info.Exists || info.Length < MaxBytes)
            {
                return;
            }
            var backup = LogPath + ".1";
            if (File.Exists(backup))
            {
                // File.Move without overwrite fails when the target exists, so the old backup goes
                // first.
                File.Delete(backup);
            }
            File.Move(LogPath, backup);
        }
        catch
        {
            // غير حرج.
        }
    }
}
