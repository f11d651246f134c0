using MelveRo.Core;
using MelveRo.Core.Models;
using MelveRo.Core.Models.Write;
using MelveRo.Salla.Api;
using MelveRo.Salla.Auth;
using MelveRo.Stubs;
using Xunit;

namespace MelveRo.Tests;

/// <summary>The Salla store jobs through SallaApiClient and SessionManager as ServiceHost joins them.</summary>
public sealed class SallaStoreTests : IAsyncLifetime
{
    private Harness _h = null!;

    public async Task InitializeAsync()
    {
        _h = await Harness.StartAsync(PlatformProfile.Salla);
        await _h.ConnectSallaAsync();
    }

    public async Task DisposeAsync() => await _h.DisposeAsync();

    [Fact]
    public async Task Product_job_creates_finds_edits_and_deletes()
    {
        var api = ServiceHost.Api;
        var id = await api.CreateProductAsync(new ProductWrite { Name = "عباية كريب", Price = 250, Sku = "AB-1", Quantity = 4 });
        await api.CreateProductAsync(new ProductWrite { Name = "شماغ صيفي", Price = 90, Sku = "SH-1" });

        var found = await api.ListProductsAsync(keyword: "كريب");
        var row = Assert.Single(found.Items);
        Assert.Equal(id, row.Id);
        Assert.Equal(250, row.PriceAmount);

        await api.UpdateProductAsync(id, new ProductWrite { Price = 199.5, Status = ProductStatus.Hidden });
        var detail = await api.GetProductAsync(id, "ar");
        Assert.Equal(199.5, detail.Price);
        Assert.Equal("hidden", detail.Status);
        Assert.Equal("AB-1", detail.Sku);
        Assert.Equal(4, detail.Quantity);

        await api.DeleteProductAsync(id);
        Assert.Empty((await api.ListProductsAsync(keyword: "كريب")).Items);
        Assert.Null(await api.TryGetProductListItemAsync(id));
    }

    [Fact]
    public async Task Category_job_creates_renames_lists_and_hides_on_delete()
    {
        var api = ServiceHost.Api;
        var parent = await api.CreateCategoryAsync(new CategoryWrite { Name = "عطور" });
        var child = await api.CreateCategoryAsync(new CategoryWrite { Name = "عود", ParentId = parent, EnglishName = Opt.Text("Oud") });

        await api.UpdateCategoryAsync(child, new CategoryWrite { Name = "عود ومسك" });
        var detail = await api.GetCategoryDetailAsync(child);
        Assert.Equal(("عود ومسك", "Oud", (long?)parent), (detail.NameAr, detail.NameEn, detail.ParentId));

        var tree = await api.ListCategoriesDetailedAsync();
        Assert.Equal(new[] { (parent, 0), (child, 1) }, tree.Select(c => (c.Id, c.Level)));

        await api.DeleteCategoryAsync(child);
        Assert.Equal(new[] { "active", "hidden" }, (await api.ListCategoriesDetailedAsync()).Select(c => c.Status));
    }

    [Fact]
    public async Task Unauthorized_answer_refreshes_the_token_and_retries()
    {
        await ServiceHost.Api.CreateProductAsync(new ProductWrite { Name = "مبخرة", Price = 120 });
        _h.Stub<SallaStub>().RevokeAccessTokens();

        var page = await ServiceHost.Api.ListProductsAsync();

        Assert.Equal("مبخرة", Assert.Single(page.Items).Name);
        Assert.True(ServiceHost.Session.IsConnected);
    }

    [Fact]
    public async Task A_create_whose_answer_is_lost_is_not_sent_again()
    {
        _h.LostAnswer = new HttpRequestException("Connection reset by peer.");
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            ServiceHost.Api.CreateProductAsync(new ProductWrite { Name = "مبخرة", Price = 120 }));
        _h.LostAnswer = null;

        Assert.Single((await ServiceHost.Api.ListProductsAsync()).Items);
    }

    [Fact]
    public async Task A_callback_carrying_another_state_than_the_one_sent_is_refused()
    {
        var session = (SessionManager)ServiceHost.Session;
        var before = session.TokensForPublish();
        var failed = new TaskCompletionSource<string>();
        session.ConnectFailed += m => failed.TrySetResult(m);
        session.BeginConnect();

        using var plain = new HttpClient();
        await plain.GetAsync(ServiceHost.Callback!.RedirectUri + "?code=foreign-code&state=foreign");

        Assert.Contains("مش من طلب الربط الحالي", await failed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(before, session.TokensForPublish());
    }

    [Fact]
    public async Task Salla_error_body_surfaces_with_its_message()
    {
        var ex = await Assert.ThrowsAsync<StoreApiException>(() =>
            ServiceHost.Api.CreateProductAsync(new ProductWrite { Price = 10 }));

        Assert.Equal(422, ex.StatusCode);
        Assert.Contains("حقل اسم المنتج مطلوب.", ex.Message);
    }
}
