using MelveRo.Core;
using MelveRo.Core.Models;
using MelveRo.Core.Models.Write;
using MelveRo.Core.Services.Pos;
using MelveRo.Stubs;
using System.Text.Json.Nodes;
using Xunit;

namespace MelveRo.Tests;

/// <summary>The cashier through PosService as ServiceHost joins it (bound to the store), on the Salla stand-in.</summary>
public sealed class PosTests : IAsyncLifetime
{
    private const string StoreId = "734211";
    private Harness _h = null!;
    private PosService _pos = null!;

    public async Task InitializeAsync()
    {
        _h = await Harness.StartAsync(PlatformProfile.Salla);
        await _h.ConnectSallaAsync();
        var api = ServiceHost.Api;
        await api.CreateProductAsync(new ProductWrite { Name = "كوب", Price = 40, Sku = "MUG-1", Quantity = 10 });
        var scarf = await api.CreateProductAsync(new ProductWrite { Name = "وشاح", Price = 90, Quantity = 0 });
        var values = await api.CreateProductOptionAsync(scarf, "اللون", new() { "أحمر", "أزرق" });
        foreach (var (variant, valueIds) in await api.GetProductVariantsAsync(scarf))
        {
            var red = valueIds.Contains(values["أحمر"]);
            await api.UpdateVariantAsync(variant, red ? 95 : 90, red ? "SCARF-RED" : "SCARF-BLUE", 4);
        }
        ServiceHost.BindStore(StoreId);
        _pos = ServiceHost.Pos;
        _pos.SetWalkinCustomer(501, "عميل الكاشير");
        Assert.True(await _pos.EnsureSetupAsync());
        await _pos.RefreshCatalogAsync();
    }

    public async Task DisposeAsync() => await _h.DisposeAsync();

    private CartItem Line(string code, int quantity) => Line(_pos, code, quantity);

    /// <summary>A cart line as PosPage adds a scanned item.</summary>
    internal static CartItem Line(PosService pos, string code, int quantity)
    {
        var p = pos.Lookup(code)!;
        return new CartItem
        {
            ProductId = p.Id, Name = p.Name, Sku = p.Sku, UnitPrice = p.Price, Currency = p.Currency,
            Available = p.Quantity, Unlimited = p.Unlimited, Options = p.Options.ToList(), VariantId = p.VariantId, Quantity = quantity,
        };
    }

    [Fact]
    public async Task Checkout_creates_the_order_for_the_walkin_customer_and_branch_and_updates_stock_and_tally()
    {
        var result = await _pos.CheckoutAsync(new[] { Line("MUG-1", 2), Line("SCARF-RED", 1) });

        Assert.Equal(CheckoutState.Success, result.State);
        var order = Assert.Single(_h.Stub<SallaStub>().Orders);
        Assert.Equal((501L, 11L, "تم التنفيذ"), ((long)order["customer"]!["id"]!, (long)order["branch"]!["id"]!, order["status"]!["name"]!.ToString()));
        var detail = await ServiceHost.Api.GetOrderDetailAsync(result.OrderId);
        Assert.Equal(new[] { ("كوب", 2.0, 40.0), ("وشاح", 1.0, 95.0) }, detail.Items.Select(i => (i.Name, i.Quantity, i.Price)));
        Assert.Equal(175 * 1.15, result.Amounts!.Total, 2);

        Assert.Equal((8.0, 3.0, 4.0), (_pos.Lookup("MUG-1")!.Quantity, _pos.Lookup("SCARF-RED")!.Quantity, _pos.Lookup("SCARF-BLUE")!.Quantity));
        Assert.Equal((1, 175.0), (_pos.TodayCount, _pos.TodayTotal));
        Assert.Equal(8, new PosStore(StoreId).LoadCatalog().Single(c => c.Sku == "MUG-1").Quantity);
    }

    [Fact]
    public async Task Checkout_while_offline_is_queued_on_disk_and_a_later_flush_sends_it_once()
    {
        _h.Offline = true;
        var queued = await _pos.CheckoutAsync(new[] { Line("MUG-1", 1) });
        _h.Offline = false;

        Assert.Equal(CheckoutState.Queued, queued.State);
        Assert.Equal("MUG-1", new PosStore(StoreId).LoadPending().Single().Lines.Single().Sku);
        Assert.Equal(new PosService.FlushResult(1, 0, 0), await _pos.FlushPendingAsync());
        Assert.Equal(new PosService.FlushResult(0, 0, 0), await _pos.FlushPendingAsync());
        Assert.Equal("كوب", Assert.Single(_h.Stub<SallaStub>().Orders)["items"]![0]!["name"]!.ToString());
    }

    [Fact]
    public async Task Checkout_whose_answer_times_out_is_not_queued_to_be_sent_again()
    {
        _h.LostAnswer = new TaskCanceledException("The request was canceled due to the configured HttpClient.Timeout.");
        var result = await _pos.CheckoutAsync(new[] { Line("MUG-1", 1) });
        _h.LostAnswer = null;

        Assert.Equal(CheckoutState.Failed, result.State);
        Assert.Empty(new PosStore(StoreId).LoadPending());
        Assert.Single(_h.Stub<SallaStub>().Orders);
    }

    [Fact]
    public async Task An_unreadable_pending_file_is_kept_aside_before_a_sale_is_queued()
    {
        var pending = AppPaths.File("pos-" + StoreId + "-pending.json");
        File.WriteAllText(pending, "{ not json");
        _h.Offline = true;
        await _pos.CheckoutAsync(new[] { Line("MUG-1", 1) });
        _h.Offline = false;

        Assert.Equal("{ not json", File.ReadAllText(pending + ".bad"));
    }

    [Fact]
    public async Task Catalogue_refresh_stopped_after_a_page_keeps_the_last_full_catalogue()
    {
        for (var i = 0; i < 65; i++) await ServiceHost.Api.CreateProductAsync(new ProductWrite { Name = "صنف " + i, Price = 5 });
        using var stop = new CancellationTokenSource();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _pos.RefreshCatalogAsync(new StopOnReport(stop), stop.Token));

        Assert.Equal(new[] { "MUG-1", "SCARF-BLUE", "SCARF-RED" }, new PosStore(StoreId).LoadCatalog().Select(c => c.Sku).Order());
    }

    [Fact]
    public async Task Order_lookup_by_number_finds_that_order_and_no_other()
    {
        var sale = await _pos.CheckoutAsync(new[] { Line("MUG-1", 1) });

        Assert.Equal(sale.OrderId, (await _pos.FindOrderAsync(sale.ReferenceId.ToString()))!.Id);
        Assert.Null(await _pos.FindOrderAsync("500000001"));   // the walk-in customer's mobile: the search matches, no order number does
    }

    private sealed class StopOnReport(CancellationTokenSource stop) : IProgress<(int Loaded, int Total)>
    {
        public void Report((int Loaded, int Total) value) => stop.Cancel();
    }

    [Fact]
    public async Task Restock_puts_a_returned_variants_quantity_back()
    {
        var result = await _pos.RestockAsync(new[] { Line("SCARF-BLUE", 3) });

        Assert.Equal(new PosService.RestockResult(1, 0), result);
        var scarf = _pos.Lookup("SCARF-BLUE")!;
        Assert.Equal(7, (await ServiceHost.Api.GetProductVariantsFullAsync(scarf.Id)).Single(v => v.Id == scarf.VariantId).Stock);
        Assert.Equal(7, scarf.Quantity);
    }

    [Fact]
    public async Task Checkout_without_a_walkin_customer_needs_setup_before_any_call()
    {
        ServiceHost.BindStore("another-store");

        var result = await ServiceHost.Pos.CheckoutAsync(new[] { Line("MUG-1", 1) });

        Assert.Equal(CheckoutState.NeedsSetup, result.State);
        Assert.Empty(_h.Stub<SallaStub>().Orders);
    }

    [Fact]
    public void Cart_quantity_never_goes_below_one()
    {
        var item = Line("MUG-1", 2);
        item.Quantity -= 5;
        Assert.Equal((1, 40.0), (item.Quantity, item.LineTotal));
    }
}

/// <summary>The cashier and returns through PosService as ServiceHost joins it for the Zid profile, on the Zid stand-in.</summary>
public sealed class ZidPosTests : IAsyncLifetime
{
    private Harness _h = null!;
    private PosService _pos = null!;

    public async Task InitializeAsync()
    {
        _h = await Harness.StartAsync(PlatformProfile.Zid);
        await _h.ConnectZidAsync();
        var api = ServiceHost.Api;
        await api.CreateProductAsync(new ProductWrite { Name = "بخور", Price = 100, Sku = "BKH-1", Quantity = 10 });
        var oud = await api.CreateProductAsync(new ProductWrite { Name = "دهن عود", Price = 300 });
        await api.CreateProductOptionAsync(oud, "الحجم", new() { "تولة" });
        var (variant, _) = Assert.Single(await api.GetProductVariantsAsync(oud));
        await api.UpdateVariantAsync(variant, 300, "OUD-T", 2);
        ServiceHost.BindStore("88123");
        _pos = ServiceHost.Pos;
        _pos.SetWalkinCustomer(9001, "عميل الكاشير");
        Assert.True(await _pos.EnsureSetupAsync());
        await _pos.RefreshCatalogAsync();
    }

    public async Task DisposeAsync() => await _h.DisposeAsync();

    [Fact]
    public async Task Restocked_variant_keeps_its_sku_and_gains_the_quantity()
    {
        var line = PosTests.Line(_pos, "OUD-T", 3);

        Assert.Equal(new PosService.RestockResult(1, 0), await _pos.RestockAsync(new[] { line }));

        var variant = (await ServiceHost.Api.GetProductVariantsFullAsync(line.ProductId)).Single(v => v.Id == line.VariantId);
        Assert.Equal(("OUD-T", 5.0), (variant.Sku, variant.Stock));
    }

    [Fact]
    public async Task Sale_while_the_network_fails_is_queued_and_a_later_flush_sends_it_once()
    {
        _h.Offline = true;
        var queued = await _pos.CheckoutAsync(new[] { PosTests.Line(_pos, "BKH-1", 2) });
        _h.Offline = false;

        Assert.Equal(CheckoutState.Queued, queued.State);
        Assert.Equal(new PosService.FlushResult(1, 0, 0), await _pos.FlushPendingAsync());
        Assert.Equal(new PosService.FlushResult(0, 0, 0), await _pos.FlushPendingAsync());
        var order = Assert.Single((await ServiceHost.Api.ListOrdersAsync()).Items);
        Assert.Equal(2, Assert.Single((await ServiceHost.Api.GetOrderDetailAsync(order.Id)).Items).Quantity);
    }

    [Fact]
    public async Task Sale_for_a_customer_past_the_first_page_of_customers_goes_through()
    {
        for (var i = 0; i < 50; i++)
            _h.Stub<ZidStub>().Customers.Add(new JsonObject { ["id"] = 9100 + i, ["name"] = "عميل " + i, ["mobile"] = "5000002" + i.ToString("00") });

        var sale = await _pos.CheckoutAsync(new[] { PosTests.Line(_pos, "BKH-1", 1) }, customerId: 9149);

        Assert.Equal(CheckoutState.Success, sale.State);
    }

    [Fact]
    public async Task Returned_order_reads_back_with_Zids_reversed_status()
    {
        var sale = await _pos.CheckoutAsync(new[] { PosTests.Line(_pos, "BKH-1", 1) });

        Assert.True(await _pos.MarkOrderRestoredAsync(sale.OrderId));
        Assert.Equal("مسترجع", (await ServiceHost.Api.GetOrderDetailAsync(sale.OrderId)).StatusName);
    }
}
