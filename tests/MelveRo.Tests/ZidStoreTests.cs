using MelveRo.Core;
using MelveRo.Core.Models;
using MelveRo.Core.Models.Write;
using MelveRo.Salla.Api;
using MelveRo.Zid.Api;
using MelveRo.Zid.Auth;
using Xunit;

namespace MelveRo.Tests;

/// <summary>The Zid store jobs through ZidApiClient and ZidAuthBroker as ServiceHost joins them for the Zid profile.</summary>
public sealed class ZidStoreTests : IAsyncLifetime
{
    private Harness _h = null!;

    public async Task InitializeAsync()
    {
        _h = await Harness.StartAsync(PlatformProfile.Zid);
        await _h.ConnectZidAsync();
    }

    public async Task DisposeAsync() => await _h.DisposeAsync();

    [Fact]
    public async Task Pairing_connects_and_hands_the_client_its_tokens()
    {
        Assert.True(ServiceHost.Session.IsConnected);
        Assert.Equal("متجر زد التجريبي", ServiceHost.Session.StoreName);
        var tokens = await ((ZidAuthBroker)ServiceHost.Session).GetTokensAsync();
        Assert.Equal("88123", tokens.StoreId);
        Assert.Null(((ZidAuthBroker)ServiceHost.Session).SuggestedLicenseKey);
        Assert.Equal(88123, (await ServiceHost.Api.TryGetStoreInfoAsync())!.Id);
    }

    [Fact]
    public async Task Product_job_lists_gets_edits_creates_and_deletes()
    {
        var api = ServiceHost.Api;
        var id = await api.CreateProductAsync(new ProductWrite { Name = "عطر عود", Price = 300, Sku = "OUD-1", Quantity = 5 });
        await api.CreateProductAsync(new ProductWrite { Name = "مسك أبيض", Price = 80, Sku = "MSK-1" });

        var row = Assert.Single((await api.ListProductsAsync(keyword: "عود")).Items);
        Assert.Equal((id, 300.0, 5.0, "sale"), (row.Id, row.PriceAmount, row.Quantity, row.Status));

        await api.UpdateProductAsync(id, new ProductWrite { Price = 275, Quantity = 2 });
        var detail = await api.GetProductAsync(id, "ar");
        Assert.Equal((275.0, 2.0, "OUD-1"), (detail.Price, detail.Quantity, detail.Sku));

        await api.DeleteProductAsync(id);
        Assert.Equal("مسك أبيض", Assert.Single((await api.ListProductsAsync()).Items).Name);
    }

    [Fact]
    public async Task Saving_a_product_with_no_English_text_updates_its_Arabic_fields()
    {
        var api = ServiceHost.Api;
        var id = await api.CreateProductAsync(new ProductWrite { Name = "عطر", Price = 120, Sku = "ATR-1" });

        // ProductEditPage sends the English tab as set-but-null when it is empty.
        await api.UpdateProductAsync(id, new ProductWrite { Name = "عطر ورد", Description = "<p>ورد طائفي</p>", English = Opt.Some<ProductTranslation?>(null) });

        var detail = await api.GetProductAsync(id, "ar");
        Assert.Equal(("عطر ورد", "<p>ورد طائفي</p>"), (detail.Name, detail.Description));
    }

    [Fact]
    public async Task Category_job_creates_lists_and_deletes()
    {
        var api = ServiceHost.Api;
        var parent = await api.CreateCategoryAsync(new CategoryWrite { Name = "عطور", EnglishName = "Perfumes" });
        var child = await api.CreateCategoryAsync(new CategoryWrite { Name = "عود", ParentId = parent });

        Assert.Equal(new[] { (parent, "عطور", 0), (child, "عود", 1) },
            (await api.ListCategoriesDetailedAsync()).Select(c => (c.Id, c.Name, c.Level)));
        Assert.Equal("Perfumes", (await api.GetCategoryDetailAsync(parent)).NameEn);

        await api.DeleteCategoryAsync(child);
        Assert.Equal(parent, Assert.Single(await api.ListCategoriesAsync()).Id);
    }

    [Fact]
    public async Task Pos_order_then_order_list_detail_and_status_change_by_code()
    {
        var api = ServiceHost.Api;
        var pid = await api.CreateProductAsync(new ProductWrite { Name = "بخور", Price = 100, Sku = "BKH-1", Quantity = 10 });

        var sale = await api.CreatePosOrderAsync(9001, new[] { new PosOrderLine(pid, 2, Sku: "BKH-1") }, "SAR", EntityId.None);
        Assert.True(sale.Success, sale.Error);
        Assert.Equal((200.0, 30.0, 230.0), (sale.Amounts!.SubTotal, sale.Amounts.Tax, sale.Amounts.Total));
        Assert.Equal(8, (await api.GetProductAsync(pid, "ar")).Quantity);

        var listed = Assert.Single((await api.ListOrdersAsync()).Items);
        Assert.Equal((sale.OrderId, "new", 230.0), (listed.Id, listed.StatusSlug, listed.TotalAmount));

        var detail = await api.GetOrderDetailAsync(sale.OrderId);
        var line = Assert.Single(detail.Items);
        Assert.Equal(("بخور", 2.0, 200.0), (line.Name, line.Quantity, detail.SubTotal));

        var delivered = (await api.ListOrderStatusesAsync()).Single(s => s.Slug == "delivered");
        await api.UpdateOrderStatusAsync(sale.OrderId, delivered.Id);
        Assert.Equal("تم التوصيل", Assert.Single((await api.ListOrdersAsync(statusId: delivered.Id)).Items).StatusName);
        Assert.Empty((await api.ListOrdersAsync(statusId: 1)).Items);
    }

    [Fact]
    public async Task Zid_error_body_surfaces_with_its_message()
    {
        var ex = await Assert.ThrowsAsync<StoreApiException>(() =>
            ServiceHost.Api.CreateProductAsync(new ProductWrite { Price = 10 }));

        Assert.Equal(422, ex.StatusCode);
        Assert.Contains("اسم المنتج مطلوب.", ex.Message);
    }
}
