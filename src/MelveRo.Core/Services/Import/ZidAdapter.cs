/*
 * Reads a Zid storefront through its public JSON endpoints and turns it into the importer's
 * category and product models. AnalyzeAsync must run first: it fixes the base URL in _base, loads
 * the categories, then pages through the whole catalogue once and caches the raw product nodes in
 * _allProducts. Category counts and GetProductsAsync's filtering are both computed client-side
 * from that cache by matching each product's categories[].id. MapProduct converts one raw node
 * into a SourceProduct.
 */
using System.Linq;
using System.Text.Json.Nodes;
using MelveRo.Core.Models;

#pragma warning disable CS1591 // public API; documentation not required

namespace MelveRo.Core.Services.Import;

/// <summary>
/// Zid storefront adapter. Zid exposes public JSON endpoints:
///   GET /api/v1/categories                       → [{id, name, parent_id, products_count}]
///   GET /api/v1/products?page=N                  → {results:[...], pages_count}
/// Products carry a categories[] array so we filter client-side.
/// </summary>
public sealed class ZidAdapter : IStoreAdapter
{
    public string Platform => "Zid";
    private static HttpClient _http => StorefrontHttp.Client;
    /// <summary>
    /// Set by AnalyzeAsync and used to build every request URL, so GetProductsAsync relies on it
    /// being set first.
    /// </summary>
    private string _base = "";

    // Cached full product list for the store (built on first analyze/fetch)
    private List<JsonNode>? _allProducts;

    /// <summary>
    /// Returns null when the categories request fails or throws, or when its body is not a JSON
    /// array. Only after that check does it load the catalogue.
    /// </summary>
    public async Task<AnalyzedStore?> AnalyzeAsync(string baseUrl, CancellationToken ct)
    {
        _base = NormalizeBase(baseUrl);

        // Zid categories endpoint
        JsonArray? catsArr;
        try
        {
            using var resp = await _http.GetAsync(_base + "/api/v1/categories", ct);
            if (!resp.IsSuccessStatusCode) return null;
            var j = JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct));
            catsArr = j as JsonArray;
        }
        catch { return null; }

        if (catsArr is null) return null;

        // Pre-fetch all products to count per-category
        _allProducts = await FetchAllProductsAsync(null, ct);

        // Counts memberships by category id: a product listed under three categories adds one to
        // each, and ids that are missing or zero are ignored. Categories left at zero are dropped
        // below.
        var counts = new Dictionary<long, int>();
        foreach (var p in _allProducts)
        {
            var catArr = p["categories"] as JsonArray;
            if (catArr is null) continue;
            foreach (var c in catArr)
            {
                var cid = (c as JsonObject)?["id"]?.GetValue<long?>();
                if (cid != null && cid.Value != 0) counts[cid.Value] = counts.GetValueOrDefault(cid.Value) + 1;
            }
        }

        var cats = new List<SourceCategory>();
        foreach (var c in catsArr)
        {
            var cid = (c as JsonObject)?["id"]?.GetValue<long?>() ?? 0;
            if (cid == 0) continue;
            var cnt = counts.GetValueOrDefault(cid);
            if (cnt == 0) continue;
            cats.Add(new SourceCategory
            {
                Id = cid,
                Name = c["name"]?.GetValue<string>() ?? "",
                ProductCount = cnt,
            });
        }

        // TotalProducts counts every fetched product, including those in no category, so it need
        // not equal the sum of the per-category counts.
        return new AnalyzedStore
        {
            Url = _base,
            Platform = Platform,
            Name = HostName(_base),
            Categories = cats.OrderByDescending(c => c.ProductCount).ToList(),
            TotalProducts = _allProducts.Count,
        };
    }

    public async Task<List<SourceProduct>> GetProductsAsync(
        long categoryId, int? limit, bool fetchTranslations,
        IProgress<FetchProgress>? progress, IReadOnlySet<string>? importedKeys,
        bool fetchVariants, CancellationToken ct)
    {
        // Reuses the list cached by AnalyzeAsync. Only when that list is missing is the catalogue
        // fetched here, and only then is progress reported.
        if (_allProducts is null)
            _allProducts = await FetchAllProductsAsync(progress, ct);

        var result = new List<SourceProduct>();
        foreach (var p in _allProducts)
        {
            var catArr = p["categories"] as JsonArray;
            if (catArr is null) continue;
            var inCat = catArr.Any(c =>
                ((c as JsonObject)?["id"]?.GetValue<long?>() ?? 0) == categoryId);
            if (!inCat) continue;

            result.Add(MapProduct(p));
            // With a limit, the scan stops at the first matches in catalogue order; a null limit
            // returns every match.
            if (limit.HasValue && result.Count >= limit.Value) break;
        }
        return result;
    }

    private async Task<List<JsonNode>> FetchAllProductsAsync(
        IProgress<FetchProgress>? progress, CancellationToken ct)
    {
        var all = new List<JsonNode>();
        int page = 1, totalPages = 1;

        // pages_count is re-read from each response and defaults to 1 when absent, so pages_count
        // 3 reads pages 1 to 3. A failed page or a non-object body ends paging but keeps what was
        // already collected, and paging never goes past page 200.
        do
        {
            using var resp = await _http.GetAsync($"{_base}/api/v1/products?page={page}", ct);
            if (!resp.IsSuccessStatusCode) break;
            var json = JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct));
            if (json is not JsonObject obj) break;

            totalPages = obj["pages_count"]?.GetValue<int?>() ?? 1;
            var results = obj["results"] as JsonArray;
            if (results != null)
                foreach (var item in results) if (item != null) all.Add(item);

            progress?.Report(new FetchProgress(FetchedCount: all.Count));
            page++;
        } while (page <= totalPages && page <= 200);

        return all;
    }

    private static SourceProduct MapProduct(JsonNode n)
    {
        var price      = n["price"]?.GetValue<double?>() ?? 0;
        var salePrice  = n["sale_price"]?.GetValue<double?>();
        // A sale price is kept only when it is positive and below the regular price. With price
        // 100, a sale of 80 is kept while a sale of 120 or 0 becomes null. With price 0, every
        // sale price is dropped.
        if (salePrice is { } sp && (sp <= 0 || sp >= price)) salePrice = null;

        // Zid images: [{"id":1,"image":{"full_size":"https://…"}, ...}]
        var urls = new List<string>();
        if (n["images"] is JsonArray imgArr)
            foreach (var img in imgArr)
            {
                var src = (img as JsonObject)?["image"]?["full_size"]?.GetValue<string>();
                if (!string.IsNullOrWhiteSpace(src)) urls.Add(src);
            }

        // Categories: [{"id":3621051, ...}]
        var catIds = new List<long>();
        if (n["categories"] is JsonArray catArr)
            foreach (var c in catArr)
            {
                var cid = (c as JsonObject)?["id"]?.GetValue<long?>() ?? 0;
                if (cid != 0) catIds.Add(cid);
            }

        var sku   = n["sku"]?.GetValue<string>() ?? "";
        var idStr = n["id"]?.GetValue<string>() ?? "";

        // The import key prefers the SKU (sku:…) and falls back to the product id when the SKU is
        // blank. The description falls back to short_description only when description is absent,
        // and a missing in_stock counts as in stock.
        return new SourceProduct
        {
            SourceKey   = !string.IsNullOrWhiteSpace(sku) ? "sku:" + sku : "id:" + idStr,
            Name        = n["name"]?.GetValue<string>() ?? "",
            Description = n["description"]?.GetValue<string>() ?? n["short_description"]?.GetValue<string>() ?? "",
            Price       = price,
            SalePrice   = salePrice,
            Sku         = sku,
            InStock     = n["in_stock"]?.GetValue<bool?>() ?? true,
            ImageUrls   = urls,
            CategoryIds = catIds,
        };
    }

    private static string NormalizeBase(string url)
    {
        url = url.Trim();
        if (!url.StartsWith("http://") && !url.StartsWith("https://")) url = "https://" + url;
        try
        {
            var uri = new Uri(url);
            return uri.GetLeftPart(UriPartial.Authority);
        }
        catch { return url.TrimEnd('/'); }
    }

    private static string HostName(string url)
    {
        try { return new Uri(url).Host.Replace("www.", ""); }
        catch { return url; }
    }
}
