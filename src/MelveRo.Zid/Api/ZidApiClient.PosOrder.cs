/*
 * Builds a Zid draft order from a point-of-sale sale and reports the outcome as a PosOrderResult.
 * Input problems, such as no lines, a line without a SKU, a missing customer, or no shipping or
 * payment method, return a failed result with an Arabic message instead of throwing. After those
 * checks, the code posts one JSON body to managers/store/drafts and reads the order id, invoice
 * number and amounts from the reply. PageCursor and ReadCursor carry the "next" link of paged list
 * replies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MelveRo.Core.Abstractions;
using MelveRo.Core.Models;
using System.Text.Json.Nodes;

namespace MelveRo.Zid.Api;

public sealed partial class ZidApiClient : IStoreApi
{
    /// <summary>موضع الصفحة التالية في قوائم زد (الرابط next) وهل فيه صفحات بعدها.</summary>
    internal readonly struct PageCursor : IEquatable<PageCursor>
    {
        private readonly string _next;
        private readonly bool _hasMore;

        public PageCursor(string next, bool hasMore)
        {
            _next = next;
            _hasMore = hasMore;
        }

        public string Next => _next;
        public bool HasMore => _hasMore;

        /// <summary>
        /// The hash code and equality both use the link text and the flag, so two cursors are equal
        /// only when both match.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(_next, _hasMore);
        public static bool operator ==(PageCursor a, PageCursor b) => a.Equals(b);
        public static bool operator !=(PageCursor a, PageCursor b) => !a.Equals(b);

        public override bool Equals(object? obj) =>
            obj is PageCursor other && Equals(other);

        public bool Equals(PageCursor other) =>
            string.Equals(_next, other._next) && _hasMore == other._hasMore;

        public void Deconstruct(out string Next, out bool HasMore)
        {
            Next = this.Next;
            HasMore = this.HasMore;
        }
    }

    /// <summary>الصفحة التالية من رد قائمة زد: next غير فارغ يعني فيه صفحات بعدها.</summary>
    internal static PageCursor ReadCursor(JsonNode page)
    {
        // HasMore comes from the link alone. An empty "next" gives HasMore false, and any
        // non-empty text gives true.
        var next = Str(page["next"]);
        return new PageCursor(next, next.Length > 0);
    }

    /// <summary>
    /// العميل الافتراضي اللي الفواتير بترتبط بيه — كونتاكت + عنوان من endpoints القراءة.
    /// </summary>
    private sealed record ZidCheckoutCustomer(JsonObject Contact, JsonObject Address);

    /// <summary>طلب الكاشير بشكل الواجهة؛ زد ما فيه فروع ولا حالة مكتملة للمسودّة فيُمرّر للشكل الأصلي.</summary>
    public Task<PosOrderResult> CreatePosOrderAsync(long customerId, IReadOnlyList<PosOrderLine> lines,
        string currency, EntityId branchId, string? couponCode = null, long? completedStatusId = null,
        CancellationToken ct = default)
        => CreatePosOrderAsync(lines, customerId, currency, couponCode ?? "", ct);

    public async Task<PosOrderResult> CreatePosOrderAsync(
        IReadOnlyList<PosOrderLine> lines,
        long customerId,
        string currency,
        string couponCode,
        CancellationToken ct)
    {
        if (lines.Count == 0)
            return new PosOrderResult(false, 0L, 0L, "لا توجد أصناف في الفاتورة.");

        // Every SKU-less line is counted and rejected before any network call, because Zid matches
        // order items by SKU.
        var withoutSku = lines.Where(l => string.IsNullOrWhiteSpace(l.Sku)).ToList();
        if (withoutSku.Count > 0)
            return new PosOrderResult(false, 0L, 0L,
                $"{withoutSku.Count} صنف بلا كود (SKU). زد بتعرّف أصناف الطلب بالكود، أضف كودًا للمنتج من لوحة زد.");

        var customer = await FindCustomerAsync(customerId, ct);
        if (customer is null)
            return new PosOrderResult(false, 0L, 0L, "العميل الافتراضي مش موجود في زد. افتح إعدادات الكاشير واختر عميلًا.");

        var products = new JsonArray();
        foreach (var line in lines)
        {
            products.Add(new JsonObject
            {
                ["sku"] = line.Sku.Trim(),
                ["quantity"] = (int)Math.Max(1d, line.Quantity),
            });
        }

        var (shippingId, paymentId) = await CheckoutIdsAsync(ct);
        // Both ids must be positive; a zero or negative value from either one stops the order
        // here.
        if (shippingId <= 0L || paymentId <= 0L)
            return new PosOrderResult(false, 0L, 0L, "المتجر مالوش طريقة شحن أو دفع مفعّلة. فعّل واحدة على الأقل من لوحة زد.");

        var body = new JsonObject
        {
            ["currency_code"] = string.IsNullOrWhiteSpace(currency) ? "SAR" : currency.Trim(),
            ["customer"] = customer.Contact.DeepClone(),
            ["consignee"] = new JsonObject
            {
                ["contact"] = customer.Contact.DeepClone(),
                ["address"] = customer.Address.DeepClone(),
            },
            ["is_gift"] = false,
            ["is_gifted_consignee_notifiable"] = false,
            ["products"] = products,
            ["shipping_method"] = new JsonObject
            {
                ["type"] = "pickup",
                ["id"] = shippingId,
            },
            ["payment_method"] = new JsonObject
            {
                ["id"] = paymentId,
            },
            ["created_by"] = "api",
        };
        // The coupon key is added only when a non-blank code was passed.
        if (!string.IsNullOrWhiteSpace(couponCode))
            body["coupon_code"] = couponCode.Trim();

        try
        {
            using var response = await SendAsync(HttpMethod.Post, "managers/store/drafts", Scope.Managers, body, "ar", ct);
            var json = await TryReadJsonAsync(response, ct);
            if (!response.IsSuccessStatusCode)
            {
                // Zid's own error text is preferred; when the body has none, the message carries
                // the HTTP status code.
                string error = ExtractError(json);
                return new PosOrderResult(false, 0L, 0L,
                    error.Length > 0 ? error : $"زد رفضت الطلب ({(int)response.StatusCode}).");
            }

            // The order is read from an "order" wrapper when present, otherwise from the whole
            // reply.
            var order = json?["order"] ?? json;
            var orderId = new EntityId(Str(order?["id"]));
            var invoiceNumber = new EntityId(Str(order?["invoice_number"]));
            // When Zid returns no invoice number, the order id is used as the invoice number too.
            return new PosOrderResult(true, orderId.AsLong, invoiceNumber.IsEmpty ? orderId.AsLong : invoiceNumber.AsLong, null)
            {
                Amounts = AmountsOf(order),
            };
        }
        catch (Exception ex) when (ex is not (HttpRequestException or TaskCanceledException or TimeoutException))
        {
            return new PosOrderResult(false, 0L, 0L, ex.Message);
        }
    }
}
