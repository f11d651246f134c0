using System.Text;
using MelveRo.Core.Abstractions;

namespace MelveRo.Core.Services.Seo;

/// <summary>
/// Store awareness layer. The model can't browse stores, so to keep generated SEO per-merchant
/// we gather a compact profile: actual product names from the catalog (so the AI writes about
/// the store's real products, not invented ones), plus categories, brands, count and price range.
/// It's injected into SEO generation prompts.
/// </summary>
public sealed class StoreProfile
{
    public string StoreName { get; init; } = "";
    public int ProductCount { get; init; }
    public string Currency { get; init; } = "";
    public List<string> ProductNames { get; init; } = new();
    public List<string> Categories { get; init; } = new();
    public List<string> Brands { get; init; } = new();
    public double MinPrice { get; init; }
    public double MaxPrice { get; init; }

    public bool IsThin => ProductNames.Count == 0 && Categories.Count == 0;

    public static async Task<StoreProfile> BuildAsync(IStoreApi api, string storeName, CancellationToken ct)
    {
        var names = new List<string>();
        // min starts at double.MaxValue so the first positive price replaces it. If no price is
        // positive it stays there, and MinPrice is reported as 0.
        int total = 0; double min = double.MaxValue, max = 0; string currency = "";
        // up to ~50 products (2 pages of 25) — enough to ground an entire store theme.
        for (int page = 1; page <= 2; page++)
        {
            var pg = await api.ListProductsAsync(page, 25, null, null, null, ct);
            if (page == 1) total = pg.Total;
            foreach (var p in pg.Items)
            {
                if (!string.IsNullOrWhiteSpace(p.Name)) names.Add(p.Name.Trim());
                // Zero or negative prices are left out of the range.
                if (p.EffectivePrice > 0) { min = Math.Min(min, p.EffectivePrice); max = Math.Max(max, p.EffectivePrice); }
                if (currency.Length == 0 && p.Currency.Length > 0) currency = p.Currency;
            }
            // Stops after the first page when the catalog has only one page, which saves the
            // second request.
            if (page >= pg.TotalPages) break;
        }

        var cats = new List<string>();
        // Categories and brands are optional. A failure leaves an empty list instead of failing
        // the whole profile.
        try { cats = (await api.ListCategoriesAsync(ct)).Select(c => c.Name).Where(n => n.Length > 0).Take(20).ToList(); } catch { }
        var brands = new List<string>();
        try { brands = (await api.ListBrandsAsync(ct)).Select(b => b.Name).Where(n => n.Length > 0).Take(15).ToList(); } catch { }

        // ProductCount never falls below the number of names collected: a reported Total of 0 with
        // 30 named products gives 30.
        return new StoreProfile
        {
            StoreName = storeName,
            Currency = currency,
            ProductNames = names,
            Categories = cats,
            Brands = brands,
            ProductCount = Math.Max(total, names.Count),
            MinPrice = min == double.MaxValue ? 0 : min,
            MaxPrice = max
        };
    }

    /// <summary>Compact grounding block to append to a generation prompt.</summary>
    public string ToPromptText()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Store name: {StoreName}");
        if (ProductCount > 0) sb.AppendLine($"Total products in catalog: {ProductCount}");
        if (Categories.Count > 0) sb.AppendLine("Categories: " + string.Join(", ", Categories));
        if (Brands.Count > 0) sb.AppendLine("Brands sold: " + string.Join(", ", Brands));
        // Trim drops the trailing space when Currency is empty. With 0.##, 12.5 prints as 12.5 and
        // 10 as 10.
        if (MaxPrice > 0) sb.AppendLine($"Price range: {MinPrice:0.##} - {MaxPrice:0.##} {Currency}".Trim());
        if (ProductNames.Count > 0)
        {
            sb.AppendLine("Actual product names from the catalog (this is what the store really sells):");
            foreach (var n in ProductNames.Take(50)) sb.AppendLine("- " + n);
        }
        return sb.ToString();
    }

    /// <summary>Short Arabic summary for UI hints.</summary>
    public string ArabicSummary()
    {
        var parts = new List<string>();
        if (ProductNames.Count > 0) parts.Add($"{ProductNames.Count} منتج");
        if (Categories.Count > 0) parts.Add($"{Categories.Count} قسم");
        if (Brands.Count > 0) parts.Add($"{Brands.Count} ماركة");
        return parts.Count > 0 ? string.Join(" و", parts) : "مفيش بيانات كتالوج";
    }
}
