using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveRo.Core.Models;

namespace MelveRo.Core.Services.Import;

/// <summary>
/// WooCommerce Store API (/wp-json/wc/store/v1). No auth for public products; prices are minor units.
/// A secondary-language store is fetched per product by SKU to pair the two languages.
/// </summary>
public sealed class WooCommerceAdapter : IStoreAdapter
{
    public string Platform => "WooCommerce";

    static HttpClient _http => StorefrontHttp.Client;

    string _base = "";

    public async Task<AnalyzedStore?> AnalyzeAsync(string baseUrl, CancellationToken ct)
    {
        _base = NormalizeBase(baseUrl);

        var catsJson = await FetchAllAsync("products/categories", ct: ct);
        if (catsJson == null) return null;

        var catsNormalized = new List<SourceCategory>();
        foreach (var j in catsJson)
        {
            var id = (long?)j["id"] ?? 0;
            if (id == 0) continue;
            var slug = (string?)j["slug"] ?? "";
            var name = (string?)j["name"] ?? "";
            catsNormalized.Add(new SourceCategory
            {
                Id = id, Name = name, ParentId = (long?)j["parent"] ?? 0,
                ProductCount = (int?)j["count"] ?? 0,
                // "Uncategorized" (unassigned products), also when only its Arabic name is left.
                IsUncategorized = slug.Equals("uncategorized", StringComparison.OrdinalIgnoreCase)
                                  || name.Contains("غير مصنّف") || name.Contains("غير مصنف"),
            });
        }
        var store = new AnalyzedStore
        {
            Url = _base, Platform = Platform, Name = HostName(_base),
            Categories = catsNormalized.Where(c => c.ProductCount > 0)
                                       .OrderByDescending(c => c.ProductCount).ToList(),
        };

        // Total from one headers-only page (X-WP-Total), instead of downloading every product twice.
        store.TotalProducts = await GetTotalProductsAsync(ct);
        return store;
    }

    /// <summary>One request for the whole store size, from its X-WP-Total header. Returns 0 when
    /// the request fails.</summary>
    async Task<int> GetTotalProductsAsync(CancellationToken ct)
    {
        try
        {
            using var resp = await _http.GetAsync($"{_base}/wp-json/wc/store/v1/products?per_page=1&page=1", ct);
            if (resp.IsSuccessStatusCode) return ReadIntHeader(resp, "X-WP-Total", 0);
        }
        catch { }
        return 0;
    }

    public async Task<List<SourceProduct>> GetProductsAsync(long categoryId, int? limit, bool fetchTranslations,
        IProgress<FetchProgress>? progress, IReadOnlySet<string>? importedKeys, bool fetchVariants, CancellationToken ct)
    {
        // Primary listing — its default language may be Arabic or English (both supported).
        var defaults = await FetchAllAsync("products", categoryId, limit: limit, progress: progress, ct: ct)
                       ?? new List<JsonNode>();

        // The other language is fetched per product by SKU, only for products not imported yet.
        bool defaultIsArabic = defaults.Count > 0 && IsArabic((string?)defaults[0]["name"]);

        var products = new List<SourceProduct>();
        int idx = 0;
        foreach (var d in defaults)
        {
            idx++;
            if (fetchTranslations) progress?.Report(new FetchProgress(idx, defaults.Count, true));

            var sku = (string?)d["sku"] ?? "";
            var id  = (long?)d["id"] ?? 0;
            var key = !string.IsNullOrWhiteSpace(sku) ? "sku:" + sku : "id:" + id;
            bool fetchTr = fetchTranslations && !string.IsNullOrWhiteSpace(sku) && !(importedKeys?.Contains(key) ?? false);

            JsonNode? ar, en;
            if (defaultIsArabic)
            {
                ar = d;
                en = fetchTr ? await GetBySkuAsync("en", sku, ct) : null;
            }
            else
            {
                en = d;
                ar = fetchTr ? await GetBySkuAsync("ar", sku, ct) : null;
            }

            var sp = MapProduct(d, ar, en);

            if (fetchVariants && d["type"]?.GetValue<string>() == "variable" && d["variations"] is JsonArray vars && vars.Count > 0)
                await EnrichVariantsAsync(sp, d, vars, ct);

            products.Add(sp);
        }
        return products;
    }

    /// <summary>
    /// A variable product's listing carries only `variations`: a list of {id, attributes:[{name,value}]}
    /// with the attribute value given as a term slug, so the real per-variant price/SKU/image live on
    /// /wp-json/wc/store/v1/products/{variationId} — one request per variant. Each slug is turned into
    /// its term name using the parent's `attributes` terms, and the variants are grouped into options.
    /// Several requests per product, so run concurrently, but gated to spare the store.
    /// </summary>
    async Task EnrichVariantsAsync(SourceProduct sp, JsonNode node, JsonArray variations, CancellationToken ct)
    {
        var values = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var termsByAttr = new Dictionary<string, Dictionary<string, string>>();
        if (node["attributes"] is JsonArray attrs)
            foreach (var a in attrs)
            {
                var attrName = (string?)(a as JsonObject)?["name"] ?? "";
                var m = new Dictionary<string, string>();   // lowercased term slug -> term name
                if ((a as JsonObject)?["terms"] is JsonArray terms)
                    foreach (var t in terms)
                    {
                        var termName = (string?)(t as JsonObject)?["name"] ?? "";
                        var slug = (string?)(t as JsonObject)?["slug"] ?? termName;
                        if (!string.IsNullOrEmpty(slug)) m[slug.ToLowerInvariant()] = termName;
                    }
                if (!string.IsNullOrEmpty(attrName)) termsByAttr[attrName] = m;
            }

        using var gate = new SemaphoreSlim(4);
        var tasks = new List<Task<SourceVariant?>>();
        foreach (var v in variations)
        {
            var vid = (long?)(v as JsonObject)?["id"] ?? 0;
            if (vid == 0) continue;   // no id: nothing to fetch.
            var opts = new Dictionary<string, string>();
            if ((v as JsonObject)?["attributes"] is JsonArray eachOption)
                foreach (var va in eachOption)
                {
                    var name = (string?)(va as JsonObject)?["name"] ?? "";
                    var slug = (string?)(va as JsonObject)?["value"] ?? "";
                    var term = termsByAttr.TryGetValue(name, out var bySlug) && bySlug.TryGetValue(slug.ToLowerInvariant(), out var termName) ? termName : slug;
                    if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(term)) opts[name] = term;
                }
            tasks.Add(FetchVariantAsync(vid, opts, gate, ct));
        }
        var fetched = await Task.WhenAll(tasks);
        foreach (var fv in fetched)
        {
            if (fv is null || fv.Options.Count == 0) continue;   // no parseable option -> unpublishable
            sp.Variants.Add(fv);
        }
        if (sp.Variants.Count == 0) return;

        sp.IsVariable = true;
        var attrOrder = new List<string>();
        foreach (var fv in sp.Variants)
            foreach (var kv in fv.Options)
            {
                if (!values.ContainsKey(kv.Key)) { values[kv.Key] = new(); attrOrder.Add(kv.Key); }
                if (!values[kv.Key].Contains(kv.Value)) values[kv.Key].Add(kv.Value);
            }
        sp.Options = attrOrder.Select(o => (o, values[o])).ToList();
    }

    async Task<SourceVariant?> FetchVariantAsync(long id, Dictionary<string, string> opts,
        SemaphoreSlim gate, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            using var resp = await _http.GetAsync($"{_base}/wp-json/wc/store/v1/products/{id}", ct);
            if (!resp.IsSuccessStatusCode) return null;
            var vj = JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct));
            if (vj is null) return null;
            var prices = vj["prices"];
            double div = Math.Pow(10, (int?)(prices as JsonObject)?["currency_minor_unit"] ?? 2);
            // A variation without its own image inherits the parent's, so its own URL may be absent.
            var img = (vj["images"] as JsonArray)?.FirstOrDefault()?["src"]?.GetValue<string>();
            return new SourceVariant
            {
                Options  = opts,
                Price    = ParseMinor((prices as JsonObject)?["price"]?.GetValue<string>(), div),
                Sku      = (string?)vj["sku"] ?? "",
                InStock  = (bool?)vj["is_in_stock"] ?? true,
                ImageUrl = img,
            };
        }
        catch when (!ct.IsCancellationRequested) { return null; }
        finally { gate.Release(); }
    }

    /// <summary>Per-product detail in the other language, looked up by SKU and cached. A hosting
    /// block is rethrown; any other failure leaves the product in one language.</summary>
    readonly Dictionary<string, JsonNode?> _bySku = new();
    async Task<JsonNode?> GetBySkuAsync(string lang, string sku, CancellationToken ct)
    {
        var cacheKey = $"{lang}:{sku}";
        if (_bySku.TryGetValue(cacheKey, out var cached)) return cached;
        JsonNode? result = null;
        try
        {
            var url = $"{_base}/wp-json/wc/store/v1/products?lang={lang}&sku={Uri.EscapeDataString(sku)}";
            using var resp = await _http.GetAsync(url, ct);
            if (resp.IsSuccessStatusCode)
            {
                if (JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct)) is JsonArray arr && arr.Count > 0) result = arr[0];
            }
            else if (StoreBlockedException.IsBlockStatus((int)resp.StatusCode))
            {
                throw new StoreBlockedException((int)resp.StatusCode);
            }
        }
        catch (StoreBlockedException)
        {
            throw;
        }
        catch when (!ct.IsCancellationRequested) { return null; }  // other network issue — this product simply imports in one language (not cached).
        _bySku[cacheKey] = result;
        return result;
    }

    /// <summary>Fetch all pages for a listing path (products / products/categories).
    /// Returns null only when the first request itself fails. If a later page fails AFTER earlier pages
    /// succeeded, the products already fetched are returned instead of an empty list — otherwise a
    /// mid-import network glitch would surface as a misleading "no reachable products" error.</summary>
    async Task<List<JsonNode>?> FetchAllAsync(string path, long? categoryId = null, string? lang = null,
        int? limit = null, IProgress<FetchProgress>? progress = null, CancellationToken ct = default)
    {
        var all = new List<JsonNode>();
        int perPage = limit.HasValue ? Math.Min(100, Math.Max(1, limit.Value)) : 100;
        int page = 1, totalPages = 1;

        do
        {
            var url = $"{_base}/wp-json/wc/store/v1/{path}?per_page={perPage}&page={page}";
            if (categoryId.HasValue) url += $"&category={categoryId.Value}";
            if (!string.IsNullOrEmpty(lang)) url += $"&lang={lang}";

            JsonArray? arr;
            try
            {
                using var resp = await _http.GetAsync(url, ct);
                if (!resp.IsSuccessStatusCode)
                {
                    // A hosting block must surface as store-protection, not as a misleading
                    // empty-store result.
                    if (StoreBlockedException.IsBlockStatus((int)resp.StatusCode))
                        throw new StoreBlockedException((int)resp.StatusCode);
                    return all.Count > 0 ? all : null;
                }
                totalPages = ReadIntHeader(resp, "X-WP-TotalPages", 1);
                arr = JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct)) as JsonArray;
            }
            catch (StoreBlockedException)
            {
                throw;
            }
            catch when (all.Count > 0 && !ct.IsCancellationRequested) { return all; }  // keep what we have so far (a cancel stays a cancel)
            if (arr is null) return all.Count > 0 ? all : null;
            if (arr.Count == 0) break;

            foreach (var item in arr)
            {
                if (item is null) continue;
                all.Add(item);
                if (limit.HasValue && all.Count >= limit.Value) return all;
            }
            progress?.Report(new FetchProgress(all.Count, 0, false));
            page++;
        } while (page <= totalPages && page <= 200);

        return all;
    }

    static SourceProduct MapProduct(JsonNode def, JsonNode? ar, JsonNode? en)
    {
        var prices = def["prices"];
        int minorUnits = (int?)(prices as JsonObject)?["currency_minor_unit"] ?? 2;
        var minor = Math.Pow(10, minorUnits);
        double regular = ParseMinor((prices as JsonObject)?["regular_price"]?.GetValue<string>(), minor);
        double sale    = ParseMinor((prices as JsonObject)?["sale_price"]?.GetValue<string>(), minor);
        double current = regular > 0 ? regular : ParseMinor((prices as JsonObject)?["price"]?.GetValue<string>(), minor);
        bool onSale    = (bool?)def["on_sale"] ?? false;

        var images = new List<string>();
        if (def["images"] is JsonArray imgs)
            foreach (var im in imgs)
            {
                var src = (im as JsonObject)?["src"]?.GetValue<string>();
                if (!string.IsNullOrWhiteSpace(src)) images.Add(src);
            }

        var catIds = new List<long>();
        if (def["categories"] is JsonArray cats)
            foreach (var c in cats)
            {
                var cid = (long?)(c as JsonObject)?["id"] ?? 0;
                if (cid != 0) catIds.Add(cid);
            }

        var sku     = (string?)def["sku"] ?? "";
        var id      = (long?)def["id"] ?? 0;
        var nameAr  = (string?)(ar as JsonObject)?["name"] ?? "";
        var nameEn  = (string?)(en as JsonObject)?["name"] ?? "";
        var nameDef = (string?)def["name"] ?? "";

        return new SourceProduct
        {
            SourceKey   = !string.IsNullOrWhiteSpace(sku) ? "sku:" + sku : "id:" + id,
            Name        = !string.IsNullOrWhiteSpace(nameAr) ? nameAr : nameDef,
            Description = (string?)(ar as JsonObject)?["description"] ?? (string?)def["description"] ?? "",
            NameEn      = nameEn,
            DescEn      = (string?)(en as JsonObject)?["description"] ?? "",
            Price       = current,
            SalePrice   = (onSale && sale > 0 && sale < current) ? sale : null,
            Sku         = sku,
            InStock     = (bool?)def["is_in_stock"] ?? true,
            SourceUrl   = (string?)def["permalink"] ?? "",
            ImageUrls   = images,
            CategoryIds = catIds,
        };
    }

    static bool IsArabic(string? s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        foreach (var ch in s) if (ch is >= '\u0600' and <= '\u06FF') return true;
        return false;
    }

    static double ParseMinor(string? raw, double div)
    {
        if (string.IsNullOrWhiteSpace(raw)) return 0;
        return double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v / div : 0;
    }

    static int ReadIntHeader(HttpResponseMessage resp, string name, int fallback = 0)
        => resp.Headers.TryGetValues(name, out var vals) && int.TryParse(vals.FirstOrDefault(), out var n) ? n : fallback;

    static string NormalizeBase(string url)
    {
        url = url.Trim();
        if (!url.StartsWith("http://") && !url.StartsWith("https://")) url = "https://" + url;
        return url.TrimEnd('/');
    }

    static string HostName(string url)
    {
        try { return new Uri(url).Host.Replace("www.", ""); }
        catch { return url; }
    }
}
