using System.Globalization;
using ClosedXML.Excel;
using MelveRo.Core;
using MelveRo.Core.Models.Write;
using MelveRo.Core.Services;
using MelveRo.Core.Services.Seo;
using Xunit;

namespace MelveRo.Tests;

/// <summary>Catalogue jobs through ProductExcel, StoreBackup and SeoBulk as ServiceHost joins them, on the Salla stand-in.</summary>
public sealed class CatalogueTests : IAsyncLifetime
{
    private Harness _h = null!;
    private string _dir = "";

    public async Task InitializeAsync()
    {
        _h = await Harness.StartAsync(PlatformProfile.Salla);
        await _h.ConnectSallaAsync();
        _dir = Directory.CreateTempSubdirectory("melvero-files-").FullName;
    }

    public async Task DisposeAsync() => await _h.DisposeAsync();

    [Fact]
    public async Task Excel_export_then_import_of_an_edited_price_updates_only_that_product()
    {
        var api = ServiceHost.Api;
        var oud = await api.CreateProductAsync(new ProductWrite { Name = "عطر عود", Price = 300, Sku = "OUD", Quantity = 3 });
        var musk = await api.CreateProductAsync(new ProductWrite { Name = "مسك", Price = 80, Sku = "MSK", Quantity = 9 });
        var path = Path.Combine(_dir, "products.xlsx");

        Assert.Equal(2, await ServiceHost.ProductExcel.ExportAsync(path, null, CancellationToken.None));
        using (var wb = new XLWorkbook(path))
        {
            var row = wb.Worksheets.First().RowsUsed().Single(r => r.Cell(1).GetString() == oud.Value);
            row.Cell(4).Value = 275.5;
            wb.Save();
        }
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");   // a machine whose decimal separator is a comma
        ProductExcel.ImportResult result;
        try { result = await ServiceHost.ProductExcel.ImportAsync(path, null, CancellationToken.None); }
        finally { CultureInfo.CurrentCulture = culture; }

        Assert.Equal((1, 1, 0, 0), (result.Updated, result.Unchanged, result.Skipped, result.Failed));
        Assert.Equal(275.5, (await api.GetProductAsync(oud, "ar")).Price);
        var untouched = await api.GetProductAsync(musk, "ar");
        Assert.Equal((80.0, 9.0), (untouched.Price, untouched.Quantity));
    }

    [Fact]
    public async Task Backup_restored_into_another_store_recreates_categories_and_products_and_skips_a_held_sku()
    {
        var api = ServiceHost.Api;
        var perfumes = await api.CreateCategoryAsync(new CategoryWrite { Name = "عطور" });
        var gifts = await api.CreateCategoryAsync(new CategoryWrite { Name = "هدايا" });
        await api.CreateProductAsync(new ProductWrite { Name = "عطر عود", Price = 300, Sku = "OUD", CategoryIds = Opt.List(new() { perfumes }) });
        await api.CreateProductAsync(new ProductWrite { Name = "علبة هدية", Price = 45, Sku = "BOX", CategoryIds = Opt.List(new() { gifts }) });
        var path = Path.Combine(_dir, "backup.json");
        Assert.Equal(2, (await ServiceHost.Backup.ExportAsync(path, null, CancellationToken.None)).Exported);

        await _h.DisposeAsync();
        _h = await Harness.StartAsync(PlatformProfile.Salla);
        await _h.ConnectSallaAsync();
        api = ServiceHost.Api;
        await api.CreateProductAsync(new ProductWrite { Name = "عطر عود قديم", Price = 250, Sku = "OUD" });
        var restored = await ServiceHost.Backup.RestoreAsync(path, null, CancellationToken.None);

        Assert.Equal((1, 1, 0), (restored.Created, restored.Skipped, restored.Failed));
        var cats = await api.ListCategoriesDetailedAsync();
        Assert.Equal(new[] { "عطور", "هدايا" }, cats.Select(c => c.Name).OrderBy(n => n));
        var box = (await api.ListProductsAsync(keyword: "BOX")).Items.Single();
        Assert.Equal(new[] { cats.Single(c => c.Name == "هدايا").Id }, (await api.GetProductAsync(box.Id, "ar")).CategoryIds);
        Assert.Equal("عطر عود قديم", (await api.ListProductsAsync(keyword: "OUD")).Items.Single().Name);
    }

    [Fact]
    public async Task SeoBulk_scans_products_missing_seo_and_fills_only_the_blanks()
    {
        var api = ServiceHost.Api;
        var done = await api.CreateProductAsync(new ProductWrite { Name = "مسك", Price = 80, MetaTitle = "مسك أبيض", MetaDescription = "مسك أصلي" });
        var bare = await api.CreateProductAsync(new ProductWrite { Name = "عطر عود", Price = 300, Description = "<p>عود <b>كمبودي</b> فاخر</p>", MetaDescription = "وصف موجود" });
        var bulk = new SeoBulk(ServiceHost.Api);

        var rows = await bulk.ScanAsync("متجر التجربة", null, CancellationToken.None);
        var needs = rows.Where(r => r.NeedsFix).ToList();
        Assert.Equal(bare, Assert.Single(needs).ProductId);
        Assert.Equal((1, 0), await bulk.ApplyAsync(needs, null, CancellationToken.None));

        var filled = await api.GetProductAsync(bare, "ar");
        Assert.Equal(("عطر عود | متجر التجربة", "وصف موجود"), (filled.MetaTitle, filled.MetaDescription));
        Assert.Equal("مسك أبيض", (await api.GetProductAsync(done, "ar")).MetaTitle);
    }
}
