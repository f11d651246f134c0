using MelveRo.Core.Abstractions;
using MelveRo.Core.Models;
using MelveRo.Core.Models.Write;

namespace MelveRo.Core.Services.Import;

/// <summary>
/// نقل المنتجات من موقع آخر (WooCommerce أو واجهة متجر زد) لمتجرك: يختار المحوّل المناسب للرابط
/// ويحتفظ بالتحليل لطلبات المعاينة والاستيراد بعده، ينشئ الأقسام أو يعيد استخدامها حسب اختيار الصفحة،
/// يطبّق الخيارات (المرشّحات، الزيادة والتقريب، تنظيف الوصف، إعادة الصياغة بالـ AI، الصور، الخيارات
/// والنسخ)، ويتخطّى أو يحدّث المنقول قبل كده، ويحفظ السجل بعد كل منتج عشان أي إعادة تكمّل من مكانها.
/// </summary>
public sealed class ImportEngine
{
    private readonly IStoreApi _api;
    private readonly ImportRegistry _registry;
    private readonly AiTranslator _ai;
    private IStoreAdapter? _adapter;
    private AnalyzedStore? _store;

    public ImportEngine(IStoreApi api, ImportRegistry registry, AiTranslator ai)
    {
        _api = api;
        _registry = registry;
        _ai = ai;
    }

    /// <summary>كل محوّل يرجع null لو الموقع مش من نوعه.</summary>
    private static IStoreAdapter[] Adapters() => new IStoreAdapter[] { new WooCommerceAdapter(), new ZidAdapter() };

    public async Task<AnalyzedStore> AnalyzeAsync(string url, CancellationToken ct)
    {
        foreach (var adapter in Adapters())
        {
            var store = await adapter.AnalyzeAsync(url, ct);
            if (store is null) continue;
            _adapter = adapter;
            _store = store;
            return store;
        }
        throw new InvalidOperationException("الرابط مش متجر WooCommerce ولا واجهة متجر زد، أو الموقع مش متاح دلوقتي. راجع الرابط وجرّب تاني.");
    }

    private IStoreAdapter Adapter => _adapter ?? throw new InvalidOperationException("حلّل رابط المتجر المصدر أولًا.");

    /// <summary>منتجات الأقسام المختارة للاختيار منها (بلا ترجمة ولا نسخ)، كل منتج مرة واحدة.</summary>
    public async Task<List<SourceProduct>> PreviewProductsAsync(List<long> categoryIds, Action<ImportProgress> report, CancellationToken ct)
    {
        var all = await FetchAsync(categoryIds, null, false, null, false, report, ct);
        return all.Select(x => x.Product).ToList();
    }

    private async Task<List<(SourceProduct Product, HashSet<long> Categories)>> FetchAsync(List<long> categoryIds, int? limit,
        bool translations, IReadOnlySet<string>? imported, bool variants, Action<ImportProgress> report, CancellationToken ct)
    {
        var byKey = new Dictionary<string, (SourceProduct Product, HashSet<long> Categories)>();
        var order = new List<string>();
        foreach (var catId in categoryIds)
        {
            ct.ThrowIfCancellationRequested();
            var name = _store?.Categories.FirstOrDefault(c => c.Id == catId)?.Name ?? catId.ToString();
            var progress = new Progress<FetchProgress>(p => report(new ImportProgress(0, 0,
                p.Translating ? $"«{name}»: جلب اللغة الثانية {p.FetchedCount}/{p.Total}" : $"«{name}»: جُلب {p.FetchedCount} منتج")));
            var products = await Adapter.GetProductsAsync(catId, limit, translations, progress, imported, variants, ct);
            foreach (var p in products)
            {
                if (!byKey.TryGetValue(p.SourceKey, out var entry))
                {
                    byKey[p.SourceKey] = entry = (p, new HashSet<long>());
                    order.Add(p.SourceKey);
                }
                entry.Categories.Add(catId);
            }
            report(new ImportProgress(0, 0, $"«{name}»: {products.Count} منتج"));
        }
        return order.Select(k => byKey[k]).ToList();
    }

    public async Task ImportAsync(List<long> categoryIds, int? limit, string status, bool updateExisting, string? parentName,
        bool fetchSecondLang, long? existingParentId, int maxProducts, ImportOptions options, Action<ImportProgress> report,
        CancellationToken ct)
    {
        var store = _store ?? throw new InvalidOperationException("حلّل رابط المتجر المصدر أولًا.");
        var site = _registry.GetOrAdd(store.Url, parentName ?? store.Name, store.Platform);
        if (!options.DryRun)
        {
            site.SyncOptions = options.ForRecurringSync();
            _registry.Save();
        }

        var categoryMap = options.ImportWithoutCategories
            ? new Dictionary<long, long>()
            : await MapCategoriesAsync(site, categoryIds, parentName ?? store.Name, existingParentId, options, report, ct);

        var imported = site.ProductMap.Keys.ToHashSet(StringComparer.Ordinal);
        var fetched = await FetchAsync(categoryIds, limit, fetchSecondLang, imported, options.ImportVariants, report, ct);
        var wanted = fetched.Where(x => Wanted(x.Product, options)).ToList();
        if (limit is > 0) wanted = wanted.Take(limit.Value).ToList();

        var room = maxProducts > 0 ? Math.Max(0, maxProducts - _registry.Sites.Sum(s => s.ProductMap.Count)) : int.MaxValue;
        int done = 0, created = 0;
        foreach (var (p, cats) in wanted)
        {
            ct.ThrowIfCancellationRequested();
            done++;
            var exists = site.ProductMap.TryGetValue(p.SourceKey, out var known);
            if (exists && !updateExisting)
            {
                report(new ImportProgress(done, wanted.Count, $"⏭ «{p.Name}» منقول قبل كده."));
                continue;
            }
            if (!exists && created >= room)
            {
                report(new ImportProgress(done, wanted.Count, "وصلت لحد النسخة التجريبية، الباقي متوقّف.", true));
                break;
            }
            var storeCats = cats.Where(categoryMap.ContainsKey).Select(c => categoryMap[c]).Distinct().ToList();
            try
            {
                var write = await BuildWriteAsync(p, status, storeCats, options, isNew: !exists, ct);
                if (options.DryRun)
                {
                    report(new ImportProgress(done, wanted.Count, $"🧪 «{p.Name}»: {(exists ? "هيتحدّث" : "هيتضاف")} بسعر {Price(p.Price, options):0.##}"));
                    continue;
                }
                if (exists)
                {
                    await _api.UpdateProductAsync(new EntityId(known!.StoreId), write, ct);
                    report(new ImportProgress(done, wanted.Count, $"🔄 «{p.Name}» اتحدّث."));
                    continue;
                }
                var id = await _api.CreateProductAsync(write, ct);
                created++;
                site.ProductMap[p.SourceKey] = new ImportedProduct { StoreId = id.Value, SourceUrl = p.SourceUrl };
                _registry.Save();
                if (options.ImportImages) await AddImagesAsync(id, p, options, report, ct);
                if (options.ImportVariants && p.IsVariable && p.Options.Count > 0) await AddVariantsAsync(id, p, options, report, ct);
                report(new ImportProgress(done, wanted.Count, $"✅ «{p.Name}» اتضاف."));
            }
            catch (Exception ex) when (ex is not (StoreBlockedException or HttpRequestException or OperationCanceledException))
            {
                report(new ImportProgress(done, wanted.Count, $"«{p.Name}»: {ex.Message}", true));
            }
        }
        report(new ImportProgress(wanted.Count, wanted.Count, $"خلص: {created} منتج جديد من {wanted.Count}."));
    }

    /// <summary>
    /// قسم المتجر لكل قسم مصدر: الوجهة اللي اختارها المستخدم، أو المربوط قبل كده لو لسه موجود، أو قسم جديد
    /// باسمه تحت القسم الرئيسي (القائم، أو المحفوظ للموقع، أو جديد باسم الموقع، أو بلا رئيسي).
    /// </summary>
    private async Task<Dictionary<long, long>> MapCategoriesAsync(ImportedSite site, List<long> sourceIds, string rootName,
        long? existingParentId, ImportOptions options, Action<ImportProgress> report, CancellationToken ct)
    {
        var present = (await _api.ListCategoriesDetailedAsync(ct)).Select(c => c.Id).ToHashSet();
        long? root = existingParentId;
        if (root is null && !options.TopLevelCategories)
        {
            if (site.SallaParentCategoryId != 0 && present.Contains(site.SallaParentCategoryId)) root = site.SallaParentCategoryId;
            else if (!options.DryRun)
            {
                root = await _api.CreateCategoryAsync(new CategoryWrite { Name = rootName, Status = CategoryStatus.Active }, ct);
                report(new ImportProgress(0, 0, $"📁 قسم رئيسي جديد «{rootName}»."));
            }
        }
        if (root is long r && !options.DryRun) site.SallaParentCategoryId = r;

        var map = new Dictionary<long, long>();
        foreach (var sourceId in sourceIds)
        {
            var sc = _store!.Categories.FirstOrDefault(c => c.Id == sourceId);
            if (sc?.TargetExistingId is long chosen)
                map[sourceId] = chosen;
            else if (site.CategoryMap.TryGetValue(sourceId.ToString(), out var mapped) && present.Contains(mapped))
                map[sourceId] = mapped;
            else if (!options.DryRun)
            {
                var name = sc?.TargetName ?? sourceId.ToString();
                map[sourceId] = await _api.CreateCategoryAsync(new CategoryWrite { Name = name, Status = CategoryStatus.Active, ParentId = root }, ct);
                report(new ImportProgress(0, 0, $"📁 قسم جديد «{name}»."));
            }
            if (map.TryGetValue(sourceId, out var target) && !options.DryRun) site.CategoryMap[sourceId.ToString()] = target;
        }
        if (!options.DryRun)
        {
            site.Categories = map.Keys.Select(k => _store!.Categories.FirstOrDefault(c => c.Id == k)?.TargetName ?? k.ToString()).ToList();
            _registry.Save();
        }
        return map;
    }

    /// <summary>مرشّحات الخيارات: المختار بالاسم أو الكود، المتوفر، حدود السعر، والكلمات.</summary>
    internal static bool Wanted(SourceProduct p, ImportOptions o)
    {
        if (o.IncludeSourceKeys.Count > 0 && !o.IncludeSourceKeys.Contains(p.SourceKey)) return false;
        if (o.IncludeSkus.Count > 0 && !o.IncludeSkus.Contains(p.Sku)) return false;
        if (o.OnlyInStock && !p.InStock) return false;
        if (o.MinPrice is double min && p.Price < min) return false;
        if (o.MaxPrice is double max && p.Price > max) return false;
        if (o.ExcludeKeyword.Length > 0 && p.Name.Contains(o.ExcludeKeyword, StringComparison.OrdinalIgnoreCase)) return false;
        if (o.IncludeKeyword.Length > 0 && !p.Name.Contains(o.IncludeKeyword, StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    /// <summary>السعر بعد الزيادة (نسبة ثم مبلغ ثابت) والتقريب.</summary>
    internal static double Price(double source, ImportOptions o)
    {
        var p = source * (1 + o.PriceMarkupPercent / 100) + o.PriceMarkupFixed;
        return o.PriceRounding switch
        {
            "integer" => Math.Round(p, MidpointRounding.AwayFromZero),
            "ceil" => Math.Ceiling(p),
            "ends99" => Math.Floor(p) + 0.99,
            _ => Math.Round(p, 2),
        };
    }

    private async Task<ProductWrite> BuildWriteAsync(SourceProduct p, string status, List<long> categories,
        ImportOptions o, bool isNew, CancellationToken ct)
    {
        var rewrite = o.UsesAi && _ai.IsConfigured && !o.DryRun;
        var name = rewrite && o.RewriteName ? await _ai.RewriteTitleAsync(p.Name, o.AiNotes, ct) : p.Name;
        var description = o.ImportDescription ? HtmlCleaner.Clean(p.Description) : "";
        if (rewrite && o.RewriteDescription && description.Length > 0)
            description = await _ai.RewriteDescriptionAsync(description, name, o.AiNotes, true, ct);
        var english = p.NameEn.Length > 0 || p.DescEn.Length > 0
            ? new ProductTranslation { Name = Opt.Text(p.NameEn), Description = o.ImportDescription ? Opt.Text(HtmlCleaner.Clean(p.DescEn)) : default }
            : null;
        return new ProductWrite
        {
            Name = name,
            Description = o.ImportDescription ? Opt.Text(description) : default,
            Price = Price(p.Price, o),
            SalePrice = o.ImportSalePrice && p.SalePrice is double sale ? Price(sale, o) : default,
            Sku = o.ImportSku ? Opt.Text(p.Sku) : default,
            // المخزون والحالة والنوع للجديد بس: تحديث منتج موجود مايصفّرش مخزونه ولا يخفيه.
            Quantity = isNew ? Opt.Some<double>(o.DefaultQuantity) : default,
            Status = isNew ? Opt.Some(ProductStatusText.FromToken(status) ?? ProductStatus.Available) : default,
            ProductType = isNew ? Opt.Some("product") : default,
            CategoryIds = categories.Count > 0 ? Opt.List(categories) : default,
            English = english is null ? default : Opt.Some<ProductTranslation?>(english),
        };
    }

    private async Task AddImagesAsync(EntityId id, SourceProduct p, ImportOptions o, Action<ImportProgress> report, CancellationToken ct)
    {
        for (int i = 0; i < p.ImageUrls.Count; i++)
        {
            var url = p.ImageUrls[i];
            try
            {
                if (o.UploadImagesAsFile)
                {
                    var bytes = await StorefrontHttp.Client.GetByteArrayAsync(url, ct);
                    await _api.AttachImageBytesAsync(id, bytes, Path.GetFileName(new Uri(url).AbsolutePath), i == 0, ct);
                }
                else await _api.AttachImageByUrlAsync(id, url, i == 0, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                report(new ImportProgress(0, 0, $"«{p.Name}»: تعذّرت الصورة {i + 1}، {ex.Message}", true));
            }
        }
    }

    /// <summary>الخيارات بقيمها ثم سعر وكود ومخزون كل نسخة، بمطابقة قيم خياراتها.</summary>
    private async Task AddVariantsAsync(EntityId id, SourceProduct p, ImportOptions o, Action<ImportProgress> report, CancellationToken ct)
    {
        var valueIds = new Dictionary<string, Dictionary<string, EntityId>>();
        foreach (var (name, values) in p.Options)
            valueIds[name] = await _api.CreateProductOptionAsync(id, name, values, ct);

        var storeVariants = await _api.GetProductVariantsAsync(id, ct);
        foreach (var v in p.Variants)
        {
            var want = v.Options.Select(kv => valueIds.TryGetValue(kv.Key, out var m) && m.TryGetValue(kv.Value, out var vid) ? vid : EntityId.None).ToHashSet();
            var match = storeVariants.FirstOrDefault(s => s.OptionValueIds.Count == want.Count && s.OptionValueIds.All(want.Contains));
            if (match.VariantId.IsEmpty)
            {
                report(new ImportProgress(0, 0, $"«{p.Name}»: نسخة ({string.Join(" / ", v.Options.Values)}) مالهاش مقابل في المتجر.", true));
                continue;
            }
            await _api.UpdateVariantAsync(match.VariantId, Price(v.Price > 0 ? v.Price : p.Price, o),
                o.ImportSku && v.Sku.Length > 0 ? v.Sku : null, v.InStock ? o.DefaultQuantity : 0, ct);
        }
    }
}
