using System.Net;
using System.Text.RegularExpressions;
using MelveRo.Core.Abstractions;
using MelveRo.Core.Models;

namespace MelveRo.Core.Services.Seo;

/// <summary>
/// فحص SEO المنتجات بالجملة وملء الناقص فقط: العنوان «المنتج | المتجر» والوصف من نص وصف المنتج.
/// الموجود بالفعل لا يتغيّر.
/// </summary>
public sealed class SeoBulk
{
    public const int TitleMax = 60;
    public const int DescriptionMax = 160;

    private readonly IStoreApi _api;

    public SeoBulk(IStoreApi api) => _api = api;

    /// <summary>صف منتج: SEO الحالي والمقترح لما ينقص.</summary>
    public sealed class SeoRow
    {
        public EntityId ProductId { get; set; }
        public string ProductName { get; set; } = "";
        public string CurrentTitle { get; set; } = "";
        public string CurrentDescription { get; set; } = "";
        public string SuggestedTitle { get; set; } = "";
        public string SuggestedDescription { get; set; } = "";

        /// <summary>العنوان أو الوصف فاضي.</summary>
        public bool NeedsFix => string.IsNullOrWhiteSpace(CurrentTitle) || string.IsNullOrWhiteSpace(CurrentDescription);

        /// <summary>عنوان أو وصف أطول من المعروض في نتائج البحث.</summary>
        public bool HasWarning => CurrentTitle.Length > TitleMax || CurrentDescription.Length > DescriptionMax;
    }

    /// <summary>يقرأ SEO كل منتجات المتجر صفحة صفحة، ويبلّغ بعدد ما فُحص.</summary>
    public async Task<List<SeoRow>> ScanAsync(string store, IProgress<int>? progress, CancellationToken ct)
    {
        var rows = new List<SeoRow>();
        for (int page = 1, total = 1; page <= total; page++)
        {
            var list = await _api.ListProductsAsync(page, 50, ct: ct);
            total = list.TotalPages;
            foreach (var item in list.Items)
            {
                ct.ThrowIfCancellationRequested();
                var d = await _api.GetProductAsync(item.Id, "ar", ct);
                var name = d.Name.Length > 0 ? d.Name : item.Name;
                rows.Add(new SeoRow
                {
                    ProductId = item.Id,
                    ProductName = name,
                    CurrentTitle = d.MetaTitle.Trim(),
                    CurrentDescription = d.MetaDescription.Trim(),
                    SuggestedTitle = Cut(string.IsNullOrWhiteSpace(store) ? name : $"{name} | {store}", TitleMax),
                    SuggestedDescription = Cut(PlainText(d.Description) is { Length: > 0 } text ? text
                        : string.IsNullOrWhiteSpace(store) ? name : $"{name} من {store}", DescriptionMax),
                });
                progress?.Report(rows.Count);
            }
        }
        return rows;
    }

    /// <summary>يملأ الناقص فقط لكل صف؛ يرجع عدد الناجح والفاشل.</summary>
    public async Task<(int ok, int fail)> ApplyAsync(List<SeoRow> rows, IProgress<int>? progress, CancellationToken ct)
    {
        int ok = 0, fail = 0;
        foreach (var r in rows)
        {
            ct.ThrowIfCancellationRequested();
            var title = string.IsNullOrWhiteSpace(r.CurrentTitle) ? r.SuggestedTitle : null;
            var desc = string.IsNullOrWhiteSpace(r.CurrentDescription) ? r.SuggestedDescription : null;
            try
            {
                await _api.UpdateProductSeoAsync(r.ProductId, title, desc, ct);
                if (title != null) r.CurrentTitle = title;
                if (desc != null) r.CurrentDescription = desc;
                ok++;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Logger.Log($"SEO المنتج {r.ProductId}: {ex.Message}");
                fail++;
            }
            progress?.Report(ok + fail);
        }
        return (ok, fail);
    }

    private static string PlainText(string html)
        => Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(html ?? "", "<[^>]+>", " ")), @"\s+", " ").Trim();

    private static string Cut(string text, int max) => text.Length <= max ? text : text[..(max - 1)].TrimEnd() + "…";
}
