using MelveRo.Core;
using MelveRo.Core.Models;
using MelveRo.Core.Models.Write;
using Xunit;

namespace MelveRo.Tests;

/// <summary>Order, review, abandoned-cart and shipment jobs through SallaApiClient as ServiceHost joins it.</summary>
public sealed class OrderJobsTests : IAsyncLifetime
{
    private Harness _h = null!;

    public async Task InitializeAsync()
    {
        _h = await Harness.StartAsync(PlatformProfile.Salla);
        await _h.ConnectSallaAsync();
    }

    public async Task DisposeAsync() => await _h.DisposeAsync();

    [Fact]
    public async Task Order_job_lists_by_status_shows_detail_and_changes_status()
    {
        var api = ServiceHost.Api;
        var mug = await api.CreateProductAsync(new ProductWrite { Name = "كوب", Price = 40, Quantity = 10 });
        var first = await api.CreatePosOrderAsync(501, new[] { new PosOrderLine(mug, 2) }, "SAR", (EntityId)11L);
        var second = await api.CreatePosOrderAsync(502, new[] { new PosOrderLine(mug, 1) }, "SAR", (EntityId)11L);
        Assert.True(first.Success && second.Success);

        var statuses = await api.ListOrderStatusesAsync();
        var review = statuses.Single(s => s.Slug == "under_review");
        var done = statuses.Single(s => s.Slug == "completed");
        Assert.Equal(2, (await api.ListOrdersAsync(statusId: review.Id)).Items.Count);

        var detail = await api.GetOrderDetailAsync(first.OrderId);
        var line = Assert.Single(detail.Items);
        Assert.Equal(("كوب", 2.0, 40.0), (line.Name, line.Quantity, line.Price));
        Assert.Equal((80.0, 92.0, "SAR"), (detail.SubTotal, detail.Total, detail.Currency));
        Assert.Equal("الدفع عند الاستلام", detail.PaymentArabic);

        await api.UpdateOrderStatusAsync(first.OrderId, done.Id);
        var completed = Assert.Single((await api.ListOrdersAsync(statusId: done.Id)).Items);
        Assert.Equal((first.OrderId, "تم التنفيذ", "#22C55E"), (completed.Id, completed.StatusName, completed.StatusDotBrush));
        Assert.Equal(second.OrderId, Assert.Single((await api.ListOrdersAsync(statusId: review.Id)).Items).Id);
    }

    [Fact]
    public async Task Review_job_replies_edits_the_reply_and_hides_then_publishes()
    {
        var api = ServiceHost.Api;
        var rating = (await api.ListFeedbacksAsync(type: "rating")).Items.Single();
        Assert.True(rating.NeedsAttention);
        Assert.Matches(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}$", rating.CreatedAtText);   // a plain-text date

        Assert.True((await api.ReplyToFeedbackAsync(rating.Id, "نعتذر، نبدّل لك المقاس مجانًا")).Ok);
        var replied = (await api.ListFeedbacksAsync(hasReply: true)).Items.Single();
        Assert.Equal(("نعتذر، نبدّل لك المقاس مجانًا", "تعديل الردّ"), (replied.ReplyContent, replied.ReplyButtonText));

        Assert.True((await api.ReplyToFeedbackAsync(rating.Id, "تم استبدال المقاس", replied.ReplyId)).Ok);
        Assert.Equal("تم استبدال المقاس", (await api.ListFeedbacksAsync(hasReply: true)).Items.Single().ReplyContent);

        Assert.True(await api.SetFeedbackPublishedAsync(rating.Id, false));
        Assert.Empty((await api.ListFeedbacksAsync(type: "rating", published: true)).Items);
        Assert.True(await api.SetFeedbackPublishedAsync(rating.Id, true));
        Assert.True((await api.ListFeedbacksAsync(type: "rating")).Items.Single().IsPublished);
    }

    [Fact]
    public async Task Abandoned_carts_list_by_keyword_and_build_whatsapp_links()
    {
        var all = await ServiceHost.Api.ListAbandonedCartsAsync();
        Assert.Equal(2, all.Total);
        var cart = Assert.Single((await ServiceHost.Api.ListAbandonedCartsAsync(keyword: "نورة")).Items);
        Assert.Equal(("نورة العتيبي", 3, 487.5), (cart.CustomerName, cart.ItemsCount, cart.Total));
        Assert.StartsWith("https://wa.me/966555123456?text=", cart.WhatsAppUrl);
        Assert.Contains(Uri.EscapeDataString(cart.CheckoutUrl), cart.WhatsAppUrl);

        var visitor = all.Items.Single(c => c.Id == 902);
        Assert.Equal(("زائر", "", false), (visitor.CustomerName, visitor.WhatsAppUrl, visitor.CanContact));
        Assert.Matches(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}$", visitor.CreatedAtText);   // a plain-text date
        var local = new AbandonedCart { CustomerName = "سارة", Mobile = "050 123 4567", CheckoutUrl = "https://s.example/c" };
        Assert.StartsWith("https://wa.me/0501234567?text=", local.WhatsAppUrl);
    }

    [Fact]
    public async Task Shipments_list_with_open_return_and_closed_rules()
    {
        var list = (await ServiceHost.Api.ListShipmentsAsync()).Items;

        Assert.Equal(new[] { ("1101", false, false, true), ("1102", true, false, true), ("1103", false, true, false) },
            list.Select(s => (s.Id, s.IsClosed, s.IsReturn, s.HasTrackingUrl)));
        Assert.Equal(("SMSA7719840321", "الرياض، السعودية", "جدة، السعودية"), (list[0].TrackingNumber, list[0].ShipFrom, list[0].ShipTo));
        Assert.Equal("أبها، السعودية", list[2].ShipTo);   // city and country as objects with a name
    }
}
