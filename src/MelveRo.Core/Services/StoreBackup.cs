/*
 * Exports every product of the store to an indented JSON file and rebuilds products from such a
 * file. Export maps category ids to names, pages through the product list to collect ids, then
 * fetches each product's Arabic and English details four at a time and writes the result through a
 * temporary file. Restore reads the file, finds or creates categories by trimmed, case-insensitive
 * name, then creates products three at a time, skipping any whose SKU already exists, and attaches
 * images by URL afterwards. Both paths share ParallelForEachAsync for bounded concurrency and
 * report through the optional progress sink.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using MelveRo.Core.Abstractions;
using MelveRo.Core.Models;
using MelveRo.Core.Models.Write;

namespace MelveRo.Core.Services;

/// <summary>تصدير/استرجاع نسخة احتياطية كاملة للمنتجات (JSON): بيانات + تسعيرات + مخزون + مواصفات + صور بالروابط.</summary>
public sealed class StoreBackup
{
    private readonly IStoreApi _api;
    public StoreBackup(IStoreApi api) => _api = api;

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Count holds the number of products actually written, not the number listed; RestoreAsync
    /// reads only Products.
    /// </summary>
    private sealed class BackupFile
    {
        public string Store { get; set; } = "";
        public string ExportedAt { get; set; } = "";
        public int Count { get; set; }
        public List<BackupProduct> Products { get; set; } = [];
    }
    /// <summary>
    /// Categories are stored by name rather than id so a restore can map them onto whatever ids the
    /// target store has; images are kept only as URLs and re-attached from those URLs.
    /// </summary>
    private sealed class BackupProduct
    {
        public string Sku { get; set; } = ""; public string Name { get; set; } = ""; public string Subtitle { get; set; } = ""; public string Description { get; set; } = "";
        public string NameEn { get; set; } = ""; public string SubtitleEn { get; set; } = ""; public string DescEn { get; set; } = "";
        public double Price { get; set; } public double? SalePrice { get; set; } public double? CostPrice { get; set; }
        public double Quantity { get; set; } public bool UnlimitedQuantity { get; set; } public string Status { get; set; } = "sale";
        public double? Weight { get; set; } public string WeightType { get; set; } = "kg";
        public string Mpn { get; set; } = ""; public string Gtin { get; set; } = ""; public double? MaxQtyPerOrder { get; set; } public bool RequireShipping { get; set; }
        public string MetaTitle { get; set; } = ""; public string MetaDescription { get; set; } = ""; public string MetaUrl { get; set; } = "";
        public List<string> CategoryNames { get; set; } = [];
        public List<string> ImageUrls { get; set; } = [];
    }

    public async Task<ExportResult> ExportAsync(string path, IProgress<BackupProgressInfo>? progress, CancellationToken ct)
    {
        // A failure here is not fatal: every product is then exported with an empty CategoryNames
        // list.
        var idToName = new Dictionary<long, string>();
        try { foreach (var c in await _api.ListCategoriesDetailedAsync(ct)) idToName[c.Id] = c.Name; }
        catch (Exception ex) { progress?.Report(new BackupProgressInfo(0, 0, "تحذير: تعذّر قراءة الأقسام (" + ex.Message + ")، النسخة هتبقى بلا أسماء أقسام.")); Logger.Log("نسخة احتياطية: تعذّر قراءة الأقسام، " + ex.Message); }

        var ids = new List<EntityId>();
        // totalPages is clamped to at least 1 so the loop ends even when the API reports zero
        // pages; with TotalPages 3 it fetches pages 1, 2 and 3 at 50 items each.
        int page = 1, totalPages;
        do
        {
            ct.ThrowIfCancellationRequested();
            var lp = await _api.ListProductsAsync(page, 50, null, null, null, ct);
            totalPages = Math.Max(lp.TotalPages, 1);
            ids.AddRange(lp.Items.Select(i => i.Id));
            // The total is reported as 0 while collecting because the final count is not known
            // yet.
            progress?.Report(new BackupProgressInfo(ids.Count, 0, "جمع المنتجات..."));
            page++;
        } while (page <= totalPages);

        var products = new List<BackupProduct>(ids.Count);
        // The lambdas run concurrently on pool threads, so this lock guards both the products list
        // and the two counters.
        var sync = new object();
        int failed = 0, done = 0;
        progress?.Report(new BackupProgressInfo(0, ids.Count, "تصدير المنتجات..."));

        await ParallelForEachAsync(ids, 4, async id =>
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var ar = await _api.GetProductAsync(id, "ar", ct);
                ProductDetail? en = null;
                // The English copy is optional: if it fails, the product is still exported with
                // empty English fields instead of being counted as failed.
                try { en = await _api.GetProductAsync(id, "en", ct); } catch { }
                // Category ids missing from idToName are dropped silently, and blank image URLs
                // are filtered out.
                var bp = new BackupProduct
                {
                    Sku = ar.Sku, Name = ar.Name, Subtitle = ar.Subtitle, Description = ar.Description,
                    NameEn = en?.Name ?? "", SubtitleEn = en?.Subtitle ?? "", DescEn = en?.Description ?? "",
                    Price = ar.Price, SalePrice = ar.SalePrice, CostPrice = ar.CostPrice,
                    Quantity = ar.Quantity, UnlimitedQuantity = ar.UnlimitedQuantity, Status = ar.Status,
                    Weight = ar.Weight, WeightType = ar.WeightType,
                    Mpn = ar.Mpn, Gtin = ar.Gtin, MaxQtyPerOrder = ar.MaxQtyPerOrder, RequireShipping = ar.RequireShipping,
                    MetaTitle = ar.MetaTitle, MetaDescription = ar.MetaDescription, MetaUrl = ar.MetaUrl,
                    CategoryNames = ar.CategoryIds.Where(idToName.ContainsKey).Select(cid => idToName[cid]).ToList(),
                    ImageUrls = ar.Images.Select(im => im.Url).Where(u => !string.IsNullOrWhiteSpace(u)).ToList(),
                };
                // Products end up in completion order, not in the order the ids were listed.
                lock (sync) { done++; products.Add(bp); }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { lock (sync) { done++; failed++; } Logger.Log("نسخة احتياطية: تخطّي منتج، " + ex.Message); }
            // Reported after both success and failure, so done reaches ids.Count when every
            // product has been handled.
            progress?.Report(new BackupProgressInfo(done, ids.Count, "تصدير المنتجات..."));
        }, ct);

        // ExportedAt uses local time; Count equals Exported in the returned result.
        var file = new BackupFile { Store = ServiceHost.Session.StoreName ?? "", ExportedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), Count = products.Count, Products = products };
        // كتابة في ملف مؤقت ثم تبديل — الملف الحالي مايضيعش لو اتقطعت الكتابة في النص.
        string tmp = path + ".tmp";
        await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(file, JsonOpts), ct);
        // File.Replace needs an existing destination, so a first export moves the temp file
        // instead; passing null keeps no backup copy of the old file.
        if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
        // Unless cancelled, Exported plus Failed equals Total.
        return new ExportResult(products.Count, failed, ids.Count);
    }

    public sealed record ExportResult(int Exported, int Failed, int Total);
    public sealed record RestoreResult(int Created, int Skipped, int Failed);

    public async Task<RestoreResult> RestoreAsync(string path, IProgress<BackupProgressInfo>? progress, CancellationToken ct)
    {
        BackupFile? file;
        try
        {
            string json = await File.ReadAllTextAsync(path, ct);
            // Default options match the PascalCase property names that the serializer wrote on
            // export.
            file = JsonSerializer.Deserialize<BackupFile>(json);
        }
        catch (JsonException ex) { throw new InvalidOperationException("ملف النسخة تالف أو غير مكتمل: " + ex.Message); }
        // A file containing the JSON literal null deserializes to null and lands here.
        if (file is null) throw new InvalidOperationException("ملف النسخة غير صالح.");
        // An empty backup returns zero counts without touching the API.
        if (file.Products.Count == 0) return new RestoreResult(0, 0, 0);

        var nameToId = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        // Keys are trimmed and compared case-insensitively; if two categories share a name, the
        // last one listed wins.
        try { foreach (var c in await _api.ListCategoriesDetailedAsync(ct)) nameToId[c.Name.Trim()] = c.Id; }
        catch (Exception ex) { progress?.Report(new BackupProgressInfo(0, 0, "تحذير: تعذّر قراءة الأقسام الحالية (" + ex.Message + ")، ممكن تتكرّر أقسام.")); Logger.Log("استرجاع: تعذّر قراءة الأقسام، " + ex.Message); }
        // Names are gathered across all products once and made distinct case-insensitively, so
        // each missing category is created at most once.
        foreach (var name in file.Products.SelectMany(p => p.CategoryNames).Select(n => n.Trim()).Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
        {
            ct.ThrowIfCancellationRequested();
            if (nameToId.ContainsKey(name)) continue;
            // If creation fails, the name stays unmapped and BuildBody simply leaves that category
            // off the product.
            try { long newCatId = await _api.CreateCategoryAsync(new CategoryWrite { Name = name, Status = CategoryStatus.Active }, ct); nameToId[name] = newCatId; }
            catch { /* fallback: هيتحتسب عدم تعيين قسم لو فشل */ }
        }

        // Slot 0 counts created products, slot 1 skipped ones and slot 2 failed ones; Interlocked
        // keeps the parallel increments consistent.
        int[] stat = new int[3];

        await ParallelForEachAsync(file.Products, 3, async p =>
        {
            ct.ThrowIfCancellationRequested();
            // A product without a SKU cannot be matched, so it is always created.
            if (!string.IsNullOrWhiteSpace(p.Sku))
                if (!(await _api.TryFindProductIdBySkuAsync(p.Sku, ct)).IsEmpty) { Interlocked.Increment(ref stat[1]); return; }
            try
            {
                var body = BuildBody(p, nameToId);
                var newId = await _api.CreateProductAsync(body, ct);
                // Any status other than Available is also sent through a separate update after
                // creation; a failed update is ignored.
                if (ProductStatusText.FromToken(p.Status) is { } status && status != ProductStatus.Available)
                    try { await _api.UpdateProductAsync(newId, new ProductWrite { Status = status }, ct); } catch { }
                // The first image that attaches successfully becomes the main one: first flips
                // only after success, so if the first URL fails the second takes its place. At
                // most ten URLs are tried.
                bool first = true;
                foreach (var url in p.ImageUrls.Take(10))
                {
                    try { await _api.AttachImageByUrlAsync(newId, url, first, ct); first = false; }
                    catch { /* صورة واحدة فشلت؛ المنتج متبنّي تمام */ }
                }
                Interlocked.Increment(ref stat[0]);
            }
            catch (OperationCanceledException) { throw; }
            catch { Interlocked.Increment(ref stat[2]); }
            // The message shows the running created, skipped and failed counts against the product
            // total.
            progress?.Report(new BackupProgressInfo(stat[0] + stat[1] + stat[2], file.Products.Count, $"استرجاع... أُنشئ {stat[0]} · تخطّى {stat[1]} · فشل {stat[2]}"));
        }, ct);

        return new RestoreResult(stat[0], stat[1], stat[2]);
    }

    private static ProductWrite BuildBody(BackupProduct p, Dictionary<string, long> nameToId)
    {
        // An empty name is replaced with a generic placeholder so the create call always has a
        // name.
        string name = string.IsNullOrWhiteSpace(p.Name) ? "منتج" : p.Name;
        ProductTranslation? en = null;
        // A translation is sent only if some English field has text; with only DescEn set, the
        // English name falls back to the Arabic name.
        if (!string.IsNullOrWhiteSpace(p.NameEn) || !string.IsNullOrWhiteSpace(p.DescEn) || !string.IsNullOrWhiteSpace(p.SubtitleEn))
            en = new ProductTranslation { Name = string.IsNullOrWhiteSpace(p.NameEn) ? name : p.NameEn, Description = Opt.Text(p.DescEn), Subtitle = Opt.Text(p.SubtitleEn) };
        // Names are trimmed to match the trimmed dictionary keys, and Distinct drops duplicates
        // when two names resolve to the same id.
        var cats = p.CategoryNames.Select(n => n.Trim()).Where(nameToId.ContainsKey).Select(n => nameToId[n]).Distinct().ToList();
        // Unlimited quantity is written as a fixed 100, and a weight type is sent only for a
        // positive weight, defaulting to kg.
        return new ProductWrite
        {
            Name = name, Price = p.Price, ProductType = "product",
            Status = ProductStatusText.FromToken(p.Status) is { } st ? st : Optional<ProductStatus>.Unset,
            Description = Opt.Text(p.Description), Subtitle = Opt.Text(p.Subtitle),
            SalePrice = Opt.Positive(p.SalePrice), CostPrice = Opt.Positive(p.CostPrice),
            Sku = Opt.Text(p.Sku), Quantity = p.UnlimitedQuantity ? 100 : p.Quantity,
            Weight = Opt.Positive(p.Weight), WeightType = p.Weight is > 0 ? (string.IsNullOrWhiteSpace(p.WeightType) ? "kg" : p.WeightType) : Optional<string>.Unset,
            MaxQuantityPerOrder = Opt.Positive(p.MaxQtyPerOrder), RequireShipping = p.RequireShipping,
            Mpn = Opt.Text(p.Mpn), Gtin = Opt.Text(p.Gtin),
            MetaTitle = Opt.Text(p.MetaTitle), MetaDescription = Opt.Text(p.MetaDescription), MetaUrl = Opt.Text(p.MetaUrl),
            CategoryIds = Opt.List(cats), English = Opt.Some(en),
            // الصور مش جزء من الـ ProductWrite — بنرفعها بعد الإنشاء عبر AttachImageByUrlAsync فوق
        };
    }

    /// <summary>
    /// Each item waits for a semaphore slot before its task starts, so no more than concurrency
    /// actions run at once; cancellation stops new items from being scheduled, and WhenAll surfaces
    /// any exception from the started tasks.
    /// </summary>
    private static async Task ParallelForEachAsync<T>(IReadOnlyList<T> items, int concurrency, Func<T, Task> action, CancellationToken ct)
    {
        using var sem = new SemaphoreSlim(concurrency);
        var tasks = new List<Task>();
        foreach (var item in items)
        {
            ct.ThrowIfCancellationRequested();
            await sem.WaitAsync(ct);
            var local = item;
            // Release sits in finally so a throwing action still frees its slot for the remaining
            // items.
            tasks.Add(Task.Run(async () => { try { await action(local); } finally { sem.Release(); } }, ct));
        }
        await Task.WhenAll(tasks);
    }
}
