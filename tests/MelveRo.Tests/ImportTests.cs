using MelveRo.Core;
using MelveRo.Core.Models;
using MelveRo.Core.Services.Import;
using Xunit;

namespace MelveRo.Tests;

/// <summary>Importing from storefront stand-ins through ImportEngine as ServiceHost joins it, into the Salla stand-in.</summary>
public sealed class ImportTests : IAsyncLifetime
{
    private Harness _h = null!;
    private readonly List<ImportProgress> _log = new();

    public async Task InitializeAsync()
    {
        _h = await Harness.StartAsync(PlatformProfile.Salla);
        await _h.ConnectSallaAsync();
    }

    public async Task DisposeAsync() => await _h.DisposeAsync();

    private Task ImportAsync(AnalyzedStore store, ImportOptions options, string parent = "متجر المصدر")
        => ServiceHost.ImportEngine.ImportAsync(store.Categories.Select(c => c.Id).ToList(), null, "sale", false, parent,
            false, null, 0, options, _log.Add, CancellationToken.None);

    [Fact]
    public async Task Analysing_a_woocommerce_site_finds_its_categories_and_product_count()
    {
        var store = await ServiceHost.ImportEngine.AnalyzeAsync(_h.BaseUrl + "/woo", CancellationToken.None);

        Assert.Equal("WooCommerce", store.Platform);
        Assert.Equal(3, store.TotalProducts);
        Assert.Equal(new[] { ("عبايات", 2), ("عطور", 1) }, store.Categories.Select(c => (c.Name, c.ProductCount)));
    }

    [Fact]
    public async Task Import_creates_categories_products_variants_and_images_then_a_second_run_skips_them()
    {
        var url = _h.BaseUrl + "/woo";
        var store = await ServiceHost.ImportEngine.AnalyzeAsync(url, CancellationToken.None);
        var options = new ImportOptions { PriceMarkupPercent = 10, PriceRounding = "integer" };

        await ImportAsync(store, options);

        var api = ServiceHost.Api;
        var cats = await api.ListCategoriesDetailedAsync();
        Assert.Equal(new[] { ("متجر المصدر", 0), ("عبايات", 1), ("عطور", 1) }, cats.Select(c => (c.Name, c.Level)));
        var products = (await api.ListProductsAsync()).Items.ToDictionary(p => p.Sku);
        Assert.Equal(new[] { "ABY-1", "ABY-2", "OUD-1" }, products.Keys.OrderBy(k => k));

        var crepe = await api.GetProductAsync(products["ABY-1"].Id, "ar");
        Assert.Equal((275.0, 242.0, 100.0, 2), (crepe.Price, crepe.SalePrice!.Value, crepe.Quantity, crepe.Images.Count));
        Assert.Equal("<p>عباية كريب سوداء</p>", crepe.Description);
        Assert.Equal(new[] { cats.Single(c => c.Name == "عبايات").Id }, crepe.CategoryIds);
        Assert.Equal(199, (await api.GetProductAsync(products["OUD-1"].Id, "ar")).Price);

        var variants = await api.GetProductVariantsFullAsync(products["ABY-2"].Id);
        Assert.Equal(new[] { ("ABY-2-M", 352.0, 100.0), ("ABY-2-S", 330.0, 100.0) }, variants.Select(v => (v.Sku, v.Price, v.Stock)).OrderBy(v => v.Sku));
        Assert.Equal(3, new ImportRegistry().Find(url)!.ProductMap.Count);

        _log.Clear();
        await ImportAsync(await ServiceHost.ImportEngine.AnalyzeAsync(url, CancellationToken.None), options);
        Assert.Equal(3, (await api.ListProductsAsync()).Total);
        Assert.Equal(3, (await api.ListCategoriesDetailedAsync()).Count);
        Assert.Equal(3, _log.Count(p => p.Message.StartsWith("⏭")));
    }

    [Fact]
    public async Task Auto_sync_brings_a_due_sites_new_product_in_hidden_and_leaves_other_sites_alone()
    {
        var woo = _h.BaseUrl + "/woo";
        var store = await ServiceHost.ImportEngine.AnalyzeAsync(woo, CancellationToken.None);
        var cats = store.Categories.Select(c => c.Id).ToList();
        var preview = await ServiceHost.ImportEngine.PreviewProductsAsync(cats, _log.Add, CancellationToken.None);
        var picked = preview.Where(p => p.Sku != "ABY-2").Select(p => p.SourceKey).ToHashSet();
        await ImportAsync(store, new ImportOptions { IncludeSourceKeys = picked });
        var registry = ServiceHost.ImportRegistry;
        var zid = registry.GetOrAdd(_h.BaseUrl, "زد", "Zid");
        (zid.AutoSyncEnabled, zid.AutoSyncIntervalHours, zid.LastSyncedAt) = (true, 24, DateTime.Now.AddHours(-2));

        await ServiceHost.ImportAutoSync.RunDueAsync(CancellationToken.None);
        Assert.Equal(2, (await ServiceHost.Api.ListProductsAsync()).Total);

        var site = registry.Find(woo)!;
        (site.AutoSyncEnabled, site.AutoSyncIntervalHours, site.LastSyncedAt) = (true, 24, DateTime.Now.AddHours(-25));
        site.SyncOptions!.UpdateExisting = true;
        await ServiceHost.ImportAutoSync.RunDueAsync(CancellationToken.None);

        var products = (await ServiceHost.Api.ListProductsAsync()).Items;
        Assert.Equal(new[] { "ABY-1", "ABY-2", "OUD-1" }, products.Select(p => p.Sku).OrderBy(k => k));
        Assert.Equal("hidden", products.Single(p => p.Sku == "ABY-2").Status);
        var updated = products.Single(p => p.Sku == "ABY-1");   // already imported and live: updated, not hidden or emptied
        Assert.Equal(("sale", 100.0), (updated.Status, updated.Quantity));
        Assert.True(new ImportRegistry().Find(woo)!.LastSyncedAt > DateTime.Now.AddMinutes(-1));
        Assert.Empty(zid.ProductMap);
    }

    [Fact]
    public void An_unreadable_registry_file_is_kept_aside_before_it_is_saved_over()
    {
        var path = AppPaths.File("import-registry.json");
        File.WriteAllText(path, "[{ broken");

        var registry = new ImportRegistry();
        registry.GetOrAdd("https://shop.example", "متجر", "WooCommerce");
        registry.Save();

        Assert.Equal("[{ broken", File.ReadAllText(path + ".bad"));
    }

    [Fact]
    public async Task A_zid_storefront_is_recognised_and_imported()
    {
        var store = await ServiceHost.ImportEngine.AnalyzeAsync(_h.BaseUrl, CancellationToken.None);
        Assert.Equal(("Zid", 2), (store.Platform, store.TotalProducts));

        await ImportAsync(store, new ImportOptions { TopLevelCategories = true });

        Assert.Equal(new[] { "بخور", "مباخر" }, (await ServiceHost.Api.ListCategoriesDetailedAsync()).Select(c => c.Name));
        var incense = (await ServiceHost.Api.ListProductsAsync(keyword: "BKH-1")).Items.Single();
        Assert.Equal((95.0, 85.0), (incense.PriceAmount, incense.SalePrice));
    }

    [Fact]
    public async Task A_storefront_answering_403_raises_the_block_message()
    {
        var ex = await Assert.ThrowsAsync<StoreBlockedException>(() =>
            ServiceHost.ImportEngine.AnalyzeAsync(_h.BaseUrl + "/blocked", CancellationToken.None));

        Assert.Equal(403, ex.StatusCode);
        Assert.Contains("رفض الوصول", ex.Message);
    }
}
