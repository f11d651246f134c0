/*
 * Implements the order and product side of the store API against Zid's HTTP endpoints, turning
 * loosely shaped JSON replies into the program's order, product and page models. Order calls go
 * through the managers scope and product calls through the catalog scope, all sent with SendAsync
 * and read with ReadJsonAsync. Numeric order status ids are positions in the OrderStatuses table,
 * so listing, detail and update calls agree only while that table keeps its order. Image update
 * and delete depend on the image-to-product map that GetProductAsync and image uploads fill.
 * Checkout delivery and payment ids are cached per client instance once both lookups complete
 * without an exception.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveRo.Core.Abstractions;
using MelveRo.Core.Models;
using MelveRo.Core.Models.Write;

namespace MelveRo.Zid.Api;

/// <summary>
/// واجهة زد الفعلية — منفذ لـ <see cref="IStoreApi"/>.
/// </summary>
public sealed partial class ZidApiClient : IStoreApi
{
    /// <summary>
    /// تغيير حالة طلب. زد يطلب الحالة كـ<b>كود</b> لا كرقم — POST managers/store/orders/{id}/change-order-status
    /// بحقل order_status.
    /// </summary>
    public async Task UpdateOrderStatusAsync(long orderId, long statusId, string? note = null, CancellationToken ct = default)
    {
        // Zid takes the status as a code, so the program's numeric id is translated through
        // OrderStatuses. For example, statusId 3 becomes "ready", while 0 or 8 give null and are
        // rejected before any request is sent.
        var code = StatusCodeOf(statusId);
        if (string.IsNullOrEmpty(code))
        {
            throw new ArgumentOutOfRangeException(nameof(statusId), "حالة طلب غير معروفة في زد");
        }

        var body = new JsonObject { ["order_status"] = code };
        // A blank or whitespace note is left out of the body entirely rather than sent as an empty
        // field.
        if (!string.IsNullOrWhiteSpace(note))
        {
            body["note"] = note.Trim();
        }
        using var resp = await SendAsync(HttpMethod.Post, $"managers/store/orders/{orderId}/change-order-status",
            Scope.Managers, body, ct: ct);
        // The parsed reply is not used by this method.
        await ReadJsonAsync(resp, ct);
    }

    /// <summary>حالات طلبات زد بالترتيب؛ رقم الحالة في البرنامج = موضعها + 1.</summary>
    internal static readonly (string Code, string Name)[] OrderStatuses =
    {
        ("new", "جديد"),
        ("preparing", "جاري التجهيز"),
        ("ready", "جاهز"),
        ("indelivery", "جاري التوصيل"),
        ("delivered", "تم التوصيل"),
        ("cancelled", "ملغي"),
        ("reversed", "مسترجع"),
    };

    /// <summary>كود الحالة من رقمها، أو null لرقم غير معروف.</summary>
    internal static string? StatusCodeOf(long statusId)
        => statusId >= 1 && statusId <= OrderStatuses.Length ? OrderStatuses[statusId - 1].Code : null;

    /// <summary>
    /// Built from OrderStatuses without a network call, so the ids here are the same index-plus-one
    /// values that StatusCodeOf and MapOrderListItem use.
    /// </summary>
    public Task<List<OrderStatus>> ListOrderStatusesAsync(CancellationToken ct = default)
        => Task.FromResult(OrderStatuses.Select((s, i) => new OrderStatus(i + 1, s.Name, s.Code)).ToList());

    /// <summary>قائمة الطلبات — GET managers/store/orders بالحالة (كود) والبحث.</summary>
    public async Task<OrdersPage> ListOrdersAsync(int page = 1, int perPage = 25, long? statusId = null,
        string? keyword = null, CancellationToken ct = default)
    {
        // perPage is clamped to 1..50 and page is raised to at least 1. For example, perPage 200
        // requests 50 per page and page 0 requests page 1.
        var size = Math.Clamp(perPage, 1, MaxPageSize);
        var qs = $"managers/store/orders?page={Math.Max(1, page)}&per_page={size}";
        // An unknown status id adds no filter, so the call returns unfiltered orders instead of
        // failing.
        if (statusId is long sid && StatusCodeOf(sid) is { } code) qs += "&order_status=" + code;
        if (!string.IsNullOrWhiteSpace(keyword)) qs += "&search=" + Uri.EscapeDataString(keyword.Trim());
        using var resp = await SendAsync(HttpMethod.Get, qs, Scope.Managers, ct: ct);
        var root = await ReadJsonAsync(resp, ct);
        var items = new List<OrderListItem>();
        if (root?["orders"] is JsonArray arr)
            foreach (var n in arr)
                if (n != null && MapOrderListItem(n) is { } item) items.Add(item);
        // The page count comes from the server's total_order_count, falling back to the number of
        // mapped items. For example, 120 orders at 25 per page give ceil(4.8) = 5 pages, and a
        // total of 0 still reports one page.
        var total = (int)(Num(root?["total_order_count"]) ?? items.Count);
        return new OrdersPage(items, Math.Max(1, page), Math.Max(1, (int)Math.Ceiling(total / (double)size)), total);
    }

    /// <summary>
    /// The view endpoint may wrap the order under "order"; otherwise the root itself is taken as
    /// the order. Anything that is not a JSON object stops with InvalidOperationException.
    /// </summary>
    private async Task<JsonObject> GetOrderNodeAsync(long orderId, CancellationToken ct)
    {
        using var resp = await SendAsync(HttpMethod.Get, $"managers/store/orders/{orderId}/view", Scope.Managers, ct: ct);
        var root = await ReadJsonAsync(resp, ct);
        return (root?["order"] ?? root) as JsonObject ?? throw new InvalidOperationException("استجابة غير متوقّعة من زد.");
    }

    /// <summary>
    /// Every exception, including a missing order or a failed request, becomes null, so callers
    /// cannot tell a missing order from a request error.
    /// </summary>
    public async Task<OrderListItem?> TryGetOrderListItemAsync(long id, CancellationToken ct = default)
    {
        try { return MapOrderListItem(await GetOrderNodeAsync(id, ct)); }
        catch { return null; }
    }

    /// <summary>تفاصيل طلب: العميل والعنوان والأصناف والمبالغ من فاتورة زد (والرسوم الإضافية في سطر مستقل).</summary>
    public async Task<OrderDetail> GetOrderDetailAsync(long orderId, CancellationToken ct = default)
    {
        var o = await GetOrderNodeAsync(orderId, ct);
        var item = MapOrderListItem(o) ?? throw new InvalidOperationException("الطلب غير موجود في زد.");
        // The invoice rows feed three values: sub_totals, shipping, and the sum of rows with any
        // other code, which ExtraFees reports as fees labelled with the first such row's title.
        var rows = InvoiceRows(o);
        var fees = ExtraFees(rows);
        // The address prefers shipping.address and falls back to a top-level address. City,
        // district and street are joined with an Arabic comma, skipping blanks, so a missing
        // district yields only city and street.
        var address = o["shipping"]?["address"] ?? o["address"];
        // When the invoice has no sub_totals row, the subtotal shows the order total, and a
        // missing shipping row counts as 0.
        var detail = new OrderDetail
        {
            Id = item.Id,
            ReferenceId = item.ReferenceId,
            DateText = item.DateText,
            StatusName = item.StatusName,
            PaymentMethod = item.PaymentMethod,
            CustomerName = item.CustomerName,
            Mobile = item.Mobile,
            Currency = item.Currency,
            SubTotal = InvoiceValue(rows, "sub_totals") ?? item.TotalAmount,
            Shipping = InvoiceValue(rows, "shipping") ?? 0,
            Fees = fees.Fees,
            FeesLabel = fees.Label,
            Total = item.TotalAmount,
            Address = string.Join("، ", new[] { Localized(address?["city"]?["name"]), Str(address?["district"]), Str(address?["street"]) }
                .Where(x => !string.IsNullOrWhiteSpace(x))),
        };
        // Lines come from the order's products array; a missing quantity or price becomes 0 rather
        // than dropping the line.
        if (o["products"] is JsonArray products)
            foreach (var p in products)
                detail.Items.Add(new OrderLine { Name = Localized(p?["name"]), Quantity = Num(p?["quantity"]) ?? 0, Price = Num(p?["price"]) ?? 0 });
        return detail;
    }

    /// <summary>الطلبات للتقارير صفحة صفحة من الأحدث حتى أقدم من <paramref name="from"/> أو حد الصفحات.</summary>
    public async Task<OrdersReportFetch> FetchOrdersForReportAsync(DateTime from, int maxPages,
        IProgress<string>? progress, CancellationToken ct)
    {
        // Pages are read newest first at the largest page size. The loop ends at the page cap, at
        // the server's page count, or after the first page that holds an order older than from.
        var rows = new List<OrderReportRow>();
        var reachedOlder = false;
        var page = 1;
        var totalPages = 1;
        // totalPages starts at 1, so the first page is requested whenever maxPages is at least 1;
        // after that it is recomputed from each reply.
        for (; page <= totalPages && page <= maxPages && !reachedOlder; page++)
        {
            using var resp = await SendAsync(HttpMethod.Get, $"managers/store/orders?page={page}&per_page={MaxPageSize}", Scope.Managers, ct: ct);
            var root = await ReadJsonAsync(resp, ct);
            // For example, 120 orders over pages of 50 give ceil(2.4) = 3 pages. A missing count
            // gives 0, which ends the loop after this page.
            totalPages = (int)Math.Ceiling((Num(root?["total_order_count"]) ?? 0) / MaxPageSize);
            if (root?["orders"] is not JsonArray arr || arr.Count == 0) break;
            foreach (var n in arr)
            {
                if (n is not JsonObject o || MapOrderListItem(o) is not { } item) continue;
                var date = DateTime.TryParse(item.DateText, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var d) ? d : DateTime.MinValue;
                // An order older than from is skipped and marks the scan finished, but the rest of
                // the current page is still examined. This also applies to a date that fails to
                // parse, because it becomes DateTime.MinValue.
                if (date < from) { reachedOlder = true; continue; }
                var items = (o["products"] as JsonArray ?? new JsonArray())
                    .Select(p => (Localized(p?["name"]), Num(p?["quantity"]) ?? 0)).ToList();
                var city = Localized((o["shipping"]?["address"] ?? o["address"])?["city"]?["name"]);
                var customerId = JLong(o["customer"]?["id"]);
                // An empty customer name becomes an em dash, and a non-positive customer id
                // becomes an empty string.
                rows.Add(new OrderReportRow(item.TotalAmount, item.Currency, item.StatusName, date, items,
                    item.PaymentMethod, city, item.CustomerName.Length > 0 ? item.CustomerName : "—", "",
                    customerId > 0 ? customerId.ToString() : "", item.StatusSlug, item.PaymentLabel));
            }
            // Progress reports the running row count once per page.
            progress?.Report($"تحليل الطلبات... {rows.Count}");
        }
        // The flag is true only when the page cap stopped the scan while more pages remained. With
        // maxPages 2 and 5 pages, the loop exits with page 3; since 3 > 2 and 3 <= 5, the result
        // is true.
        return new OrdersReportFetch(rows, !reachedOlder && page > maxPages && page <= totalPages);
    }

    /// <summary>عنصر طلب من JsonNode.</summary>
    internal static OrderListItem? MapOrderListItem(JsonNode n)
    {
        // Non-object nodes and orders without an id give null.
        if (n is not JsonObject o)
        {
            return null;
        }
        var id = new EntityId(Str(o["id"]));
        if (id.IsEmpty)
        {
            return null;
        }
        var display = Str(o["invoice_number"]);
        // The reference is the invoice number, then the order number, then the internal id. For
        // example, with no invoice_number but order_number 1042, ReferenceId is 1042.
        var reference = string.IsNullOrEmpty(display) ? Str(o["order_number"]) : display;
        var referenceId = new EntityId(string.IsNullOrEmpty(reference) ? id.Value : reference);
        var statusCode = StatusOfOrder(o);
        // StatusId is the table position plus one, or 0 when Zid returns a code that is not in
        // OrderStatuses. The status name prefers Zid's localized name, then the table name, then
        // the raw code.
        var statusIndex = Array.FindIndex(OrderStatuses, s => s.Code == statusCode);
        // The total tries order_total, then total, then grand_total, defaulting to 0; the currency
        // prefers currency_code over currency.
        var item = new OrderListItem
        {
            Id = id.AsLong,
            ReferenceId = referenceId.AsLong,
            StatusId = statusIndex >= 0 ? statusIndex + 1 : 0,
            StatusSlug = statusCode,
            StatusName = Localized(o["order_status"]?["name"]) is { Length: > 0 } sn ? sn : statusIndex >= 0 ? OrderStatuses[statusIndex].Name : statusCode,
            TotalAmount = Num(o["order_total"]) ?? Num(o["total"]) ?? Num(o["grand_total"]) ?? 0,
            Currency = Str(o["currency_code"]) is { Length: > 0 } currency ? currency : Str(o["currency"]),
            CustomerName = NameOf(o["customer"]),
            Mobile = MobileOf(o["customer"]),
            DateText = Str(o["created_at"]),
            PaymentMethod = PaymentOf(o),
            PaymentLabel = PaymentNameOf(o)
        };
        // The item count uses products, then items, and is 0 when neither is an array.
        item.ItemsCount = o["products"] is JsonArray a ? a.Count
            : o["items"] is JsonArray b ? b.Count : 0;
        return item;
    }

    /// <summary>كود حالة الطلب (new/ready/cancelled…) من عقدة الحالة زد.</summary>
    internal static string StatusOfOrder(JsonObject o)
    {
        // The status may be an object carrying a code, or a bare string, under order_status or
        // status. Either way it is trimmed and lowercased to match the lowercase codes in
        // OrderStatuses, and a missing node gives "".
        var st = o["order_status"] ?? o["status"];
        return st is null ? "" : (st is JsonObject stObj ? Str(stObj["code"]) : Str(st)).Trim().ToLowerInvariant();
    }

    /// <summary>اسم طريقة الدفع المترجم زد (payment.method.name) — يُعرض بدل الكود في قائمة الطلبات.</summary>
    internal static string PaymentNameOf(JsonObject o) =>
        Localized(o["payment"]?["method"]?["name"]).Trim();

    /// <summary>طريقة الدفع من طلب زد (payment.method.code: zid_cod / mada / visa …).</summary>
    internal static string PaymentOf(JsonObject o)
    {
        // The lookup order is payment.method, then payment_method, then payment itself, each read
        // as an object's code or as plain text.
        var p = o["payment"]?["method"] ?? o["payment_method"] ?? o["payment"];
        var code = (p is JsonObject pm ? Str(pm["code"]) : Str(p)).Trim().ToLowerInvariant();
        if (code.Length > 0)
        {
            // Both cash-on-delivery codes collapse to "cod", so callers compare against one value;
            // other codes pass through lowercased.
            return code is "zid_cod" or "cash_on_delivery" ? "cod" : code;
        }
        // With no method code, the payment status code is returned instead, without trimming or
        // lowercasing.
        var status = o["payment_status"];
        return status is JsonObject s ? Str(s["code"]) : Str(status);
    }

    /// <summary>
    /// Finds the customer by scanning the managers customer list page by page and comparing ids
    /// locally. The result is a checkout customer with fallback name, email and address filled in.
    /// </summary>
    private async Task<ZidCheckoutCustomer?> FindCustomerAsync(long customerId, CancellationToken ct)
    {
        JsonObject? found = null;
        try
        {
            // صفحة صفحة لحد ما العميل يلاقي أو الصفحات تخلص.
            for (var page = 1; found is null; page++)
            {
                using var resp = await SendAsync(HttpMethod.Get,
                    $"managers/store/customers?page={page}&page_size={MaxPageSize}", Scope.Managers, ct: ct);
                var node = await ReadJsonAsync(resp, ct);
                if (node?["customers"] is not JsonArray list || list.Count == 0) break;
                foreach (var child in list)
                {
                    if (child is JsonObject candidate && new EntityId(Str(candidate["id"])).AsLong == customerId)
                    {
                        found = candidate;
                        break;
                    }
                }
                // Paging stops once the pages seen cover total_customers_count. For example, 140
                // customers at 50 per page stop after page 3 (150 >= 140), and a missing count
                // stops after page 1.
                if (page * MaxPageSize >= (Num(node["total_customers_count"]) ?? 0)) break;
            }
        }
        catch (Exception ex) when (ex is not (HttpRequestException or TaskCanceledException or TimeoutException))
        {
            // Other errors yield null. HTTP failures, cancellations and timeouts are excluded by
            // the filter and propagate to the caller.
            return null;
        }
        if (found is null)
        {
            return null;
        }

        // The mobile is split into a country code and a local number. A missing name or email gets
        // a fixed placeholder, so neither is empty in the checkout body.
        var (cc, mob) = SplitMobile(found);
        var rawName = NameOf(found);
        return new ZidCheckoutCustomer(
            new JsonObject
            {
                ["full_name"] = rawName.Length > 0 ? rawName : "عميل الكاشير",
                ["mobile_country_code"] = cc,
                ["mobile_number"] = mob,
                ["email"] = Str(found["email"]) is { Length: > 0 } e ? e : $"pos-{customerId}@pos-customers.example"
            },
            await AddressForAsync(found, ct));
    }

    /// <summary>مفاتيح الدول (بلا +) المعروفة في جوالات عملاء زد.</summary>
    internal static readonly string[] CountryCodes = { "966", "971", "965", "973", "974", "968", "962", "20" };

    /// <summary>mobile {country_code, mobile} → مفتاح الاتصال + الجوال المحلي.</summary>
    internal static (string CountryCode, string Mobile) SplitMobile(JsonNode? c)
    {
        // A structured mobile object wins when it has both parts, and the leading plus is stripped
        // from its country code.
        if (c?["mobile"] is JsonObject parts)
        {
            var code = Str(parts["country_code"]).Trim().TrimStart('+');
            var number = Str(parts["mobile"]).Trim();
            if (code.Length > 0 && number.Length > 0)
            {
                return (code, number);
            }
        }
        // Otherwise only the digits of the plain mobile text are kept; no digits gives ("966",
        // "").
        var digits = new string(Str(c?["mobile"]).Where(char.IsDigit).ToArray());
        if (digits.Length == 0)
        {
            return ("966", "");
        }
        // A known prefix counts only when at least 8 digits remain after it. For example,
        // "966501234567" gives ("966", "501234567").
        foreach (var cc in CountryCodes)
        {
            if (digits.StartsWith(cc, StringComparison.Ordinal) && digits.Length - cc.Length >= 8)
            {
                return (cc, digits[cc.Length..]);
            }
        }
        // Without a matching prefix, the number is taken as local with leading zeros removed, so
        // "0501234567" gives ("966", "501234567").
        return ("966", digits.TrimStart('0'));
    }

    /// <summary>
    /// عنوان زد لعميل: من عنوان العميل أولاً، ثم من بيانات المتجر، وعند تعذرهما مدينة الرياض.
    /// </summary>
    private async Task<JsonObject> AddressForAsync(JsonObject customer, CancellationToken ct)
    {
        // The customer's single address wins over the first entry of addresses. The store node is
        // requested through TryGetStoreNodeAsync on each call, and the reads below allow for it
        // being null.
        var address = customer["address"]
            ?? (customer["addresses"] as JsonArray)?.FirstOrDefault();
        var store = await TryGetStoreNodeAsync(ct);
        var city = Localized(address?["city"]?["name"]) is { Length: > 0 } customerCity
            ? customerCity
            : (Localized(store?["city"]?["name"]) is { Length: > 0 } storeCity ? storeCity : "الرياض");
        // The street falls back to the store address and then to the city, and the district falls
        // back to the city. Because the city itself defaults to a fixed name, neither line is
        // empty.
        var street = Str(address?["street"]) is { Length: > 0 } customerStreet
            ? customerStreet : (Str(store?["address"]) is { Length: > 0 } storeAddress ? storeAddress : city);
        var area = Str(address?["district"]) is { Length: > 0 } district ? district : city;
        // The country code is the store's only when it is exactly two characters, otherwise SA;
        // the postcode comes from the customer's address and may be empty.
        return new JsonObject
        {
            ["line_1"] = street,
            ["line_2"] = area,
            ["city_name"] = city,
            ["country_code"] = Str(store?["country"]?["code"]) is { Length: 2 } cc ? cc : "SA",
            ["meta"] = new JsonObject
            {
                ["postcode"] = Str(address?["postal_code"]), ["building_number"] = "",
                ["additional_number"] = "", ["city_name"] = city
            }
        };
    }

    /// <summary>
    /// المعرّفات الحقيقية في حساب زد: شحن (GET managers/store/delivery-options) ودفع
    /// (GET managers/store/payment-methods — التحصيل عند الاستلام أو الاستلام من الفرع مفضّلان).
    /// تُجلب مرة لكل جلسة زد (الجلب اللي فشل مايتحفظش).
    /// </summary>
    private (long Ship, long Pay)? _checkoutIds;

    /// <summary>
    /// Results are cached in _checkoutIds only when neither request threw. A successful reply that
    /// lacks an id still caches 0 for that side.
    /// </summary>
    private async Task<(long Ship, long Pay)> CheckoutIdsAsync(CancellationToken ct)
    {
        if (_checkoutIds is { } fromCache)
        {
            return fromCache;
        }

        var ship = 0L;
        var pay = 0L;
        var failed = false;
        try
        {
            using var r = await SendAsync(HttpMethod.Get, "managers/store/delivery-options", Scope.Managers, ct: ct);
            var n = await ReadJsonAsync(r, ct);
            // delivery_options is read before system_delivery_options, and the first numeric id
            // found ends the search; the second list is skipped once ship is set.
            foreach (var key in new[] { "delivery_options", "system_delivery_options" })
            {
                if (ship != 0 || n?[key] is not JsonArray arr)
                {
                    continue;
                }
                foreach (var child in arr)
                {
                    var deliveryId = new EntityId(Str(child?["id"]));
                    if (deliveryId.IsNumeric)
                    {
                        ship = deliveryId.AsLong;
                        break;
                    }
                }
            }
        }
        catch
        {
            // الشحن يبقى 0 (ومايتحفظش: المحاولة الجاية تسأل تاني)
            failed = true;
        }
        // The payment lookup runs even when the delivery lookup failed, so both ids are attempted
        // on every uncached call.
        try
        {
            using var r = await SendAsync(HttpMethod.Get, "managers/store/payment-methods", Scope.Managers, ct: ct);
            var n = await ReadJsonAsync(r, ct);
            if (n?["payload"] is JsonArray all)
            {
                JsonNode? cashNode = null;
                // Among enabled methods, the first one is kept as a fallback. It is replaced by
                // the first zid_cod or zid_pickup method, which also ends the scan. Disabled and
                // non-object entries are ignored.
                foreach (var e in all)
                {
                    if (e is not JsonObject o || !JBool(o["enabled"]))
                    {
                        continue;
                    }
                    cashNode ??= o;
                    var c = Str(o["code"]);
                    if (c is "zid_cod" or "zid_pickup")
                    {
                        cashNode = o;
                        break;
                    }
                }
                var paymentId = new EntityId(Str(cashNode?["id"]));
                if (paymentId.IsNumeric)
                {
                    pay = paymentId.AsLong;
                }
            }
        }
        catch
        {
            // الدفع يبقى 0 (ومايتحفظش)
            failed = true;
        }
        // A failed lookup leaves the cache empty, so the next call repeats both requests; this
        // caller still receives 0 for the failed side.
        if (!failed) _checkoutIds = (ship, pay);
        return (ship, pay);
    }

    /// <summary>
    /// مبالغ الطلب من فاتورة زد: الرسوم الإضافية تُضاف إلى الشحن.
    /// null إن لم يكن للطلب إجمالي موجب.
    /// </summary>
    private static OrderAmounts? AmountsOf(JsonNode order)
    {
        // The total prefers order_total, then transaction_amount, then the invoice total row; a
        // missing or non-positive total gives null.
        if (order is not JsonObject o)
        {
            return null;
        }
        var rows = InvoiceRows(o);
        var total = Num(o["order_total"]) ?? Num(o["transaction_amount"]) ?? InvoiceValue(rows, "total") ?? 0.0;
        if (total <= 0.0)
        {
            return null;
        }

        var subTotal = InvoiceValue(rows, "sub_totals") ?? total;
        // Extra fee rows are folded into shipping here, whereas GetOrderDetailAsync reports them
        // on their own line.
        var fees = ExtraFees(rows).Fees;
        var discount = InvoiceValue(rows, "discount") ?? 0.0;
        var shipping = (InvoiceValue(rows, "shipping") ?? 0.0) + fees;
        var tax = InvoiceValue(rows, "tax") ?? 0.0;

        // The rate is derived from a tax-inclusive total. For example, total 115 with tax 15 gives
        // 15 / 100 * 100 = 15.00. It stays 0 when there is no tax or when the tax is not less than
        // the total.
        var taxPercent = tax > 0 && total > tax ? Math.Round(tax / (total - tax) * 100, 2) : 0.0;

        // The currency defaults to SAR, and the amounts are marked as tax-inclusive.
        return new OrderAmounts(
            subTotal, discount, shipping, tax, taxPercent, total,
            Str(o["currency_code"]) is { Length: > 0 } cur ? cur : "SAR",
            TaxIncluded: true);
    }

    /// <summary>سطور فاتورة زد (payment.invoice): {code, value, title}.</summary>
    private static JsonArray InvoiceRows(JsonObject order)
        => order["payment"]?["invoice"] as JsonArray ?? order["invoice"] as JsonArray ?? new JsonArray();

    /// <summary>
    /// Returns the value of the first row whose code matches exactly, or null when no row has that
    /// code.
    /// </summary>
    private static double? InvoiceValue(JsonArray rows, string code)
        => rows.FirstOrDefault(r => Str(r?["code"]) == code) is { } row ? Num(row["value"]) : null;

    /// <summary>
    /// Rows with these codes are never counted as extra fees, and that includes coupon rows.
    /// </summary>
    private static readonly string[] InvoiceKnownCodes = { "sub_totals", "shipping", "tax", "total", "discount", "coupon" };

    /// <summary>الرسوم الإضافية: كل سطر فاتورة خارج المجموع والشحن والضريبة والخصم، مع عنوان أولها.</summary>
    private static (double Fees, string Label) ExtraFees(JsonArray rows)
    {
        // For example, rows sub_totals 100, shipping 20, cod_fee 10 and tax 15 give fees of 10.
        // The label is the first non-empty localized title among the extra rows, or a default
        // Arabic label.
        var extra = rows.Where(r => !InvoiceKnownCodes.Contains(Str(r?["code"]))).ToList();
        var label = extra.Select(r => Localized(r?["title"])).FirstOrDefault(t => t.Length > 0) ?? "رسوم إضافية";
        return (extra.Sum(r => Num(r?["value"]) ?? 0), label);
    }

    /// <summary>
    /// The largest page size sent to Zid: list calls clamp to it, and full scans request it.
    /// </summary>
    internal const int MaxPageSize = 50;

    public async Task<ProductsPage> ListProductsAsync(
        int page = 1, int perPage = 25, string? keyword = null, string? status = null,
        long? categoryId = null, CancellationToken ct = default)
    {
        // The keyword is sent as q, and the category id only when it is positive; status is not
        // sent to Zid.
        var query = new List<string> { "page=" + Math.Max(1, page), "page_size=" + Math.Clamp(perPage, 1, MaxPageSize) };
        if (!string.IsNullOrWhiteSpace(keyword))
        {
            query.Add("q=" + Uri.EscapeDataString(keyword.Trim()));
        }
        if (categoryId is > 0)
        {
            query.Add("category_id=" + categoryId.Value);
        }

        using var resp = await SendAsync(HttpMethod.Get,
            "products/?" + string.Join("&", query), Scope.Catalog, ct: ct);
        var node = await ReadJsonAsync(resp, ct);

        var items = new List<ProductListItem>();
        if (node?["results"] is JsonArray list)
        {
            foreach (var child in list)
            {
                // Status is filtered locally on each returned page. A page can therefore hold
                // fewer items than requested, while count still reflects the server's unfiltered
                // count.
                if (MapListItem(child!) is { } item && MatchesStatus(item, status))
                {
                    items.Add(item);
                }
            }
        }
        var count = (int?)Num(node?["count"]) ?? items.Count;
        var effectivePageSize = Math.Clamp(perPage, 1, MaxPageSize);
        // A zero count gives one page; otherwise, for example, count 60 at 25 per page gives
        // ceil(2.4) = 3 pages.
        var total = count <= 0 ? 1 : (int)Math.Ceiling((double)count / effectivePageSize);
        return new ProductsPage(items, Math.Max(1, page), Math.Max(1, total), count);
    }

    /// <summary>
    /// A blank status matches every product; otherwise the comparison is ordinal and
    /// case-insensitive against the values StatusOf produces (hidden, sale, out).
    /// </summary>
    private static bool MatchesStatus(ProductListItem item, string? status)
    {
        if (string.IsNullOrWhiteSpace(status))
        {
            return true;
        }
        return string.Equals(item.Status, status, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// منتج واحد كعنصر قائمة — GET products/{id}/؛ null عند الفشل.
    /// </summary>
    public async Task<ProductListItem?> TryGetProductListItemAsync(EntityId id, CancellationToken ct = default)
    {
        // An empty id returns null without a request; a non-success status or any exception also
        // yields null.
        if (id.IsEmpty)
        {
            return null;
        }
        try
        {
            using var resp = await SendAsync(HttpMethod.Get, "products/" + Uri.EscapeDataString(id.Value) + "/", Scope.Catalog, ct: ct);
            if (!resp.IsSuccessStatusCode)
            {
                return null;
            }
            return MapListItem(await TryReadJsonAsync(resp, ct));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// A blank language falls back to "ar" for both the request and the localized fields.
    /// </summary>
    public async Task<ProductDetail> GetProductAsync(EntityId id, string language, CancellationToken ct = default)
    {
        using var resp = await SendAsync(HttpMethod.Get, "products/" + Uri.EscapeDataString(id.Value) + "/", Scope.Catalog,
            lang: string.IsNullOrWhiteSpace(language) ? "ar" : language, ct: ct);
        var detail = MapDetail(await ReadJsonAsync(resp, ct), string.IsNullOrWhiteSpace(language) ? "ar" : language);
        // Each image is recorded against this product so that later UpdateImageAsync and
        // DeleteImageAsync calls can build the product-scoped image URL.
        foreach (var img in detail.Images)
        {
            RememberImage(img.Id, detail.Id);
        }
        return detail;
    }

    /// <summary>صورة → منتجها، لأن مسارات الصور في زد تحت المنتج.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<EntityId, EntityId> _imageProducts = new();

    /// <summary>
    /// Overwrites any earlier entry for the same image id.
    /// </summary>
    private void RememberImage(EntityId imageId, EntityId productId) => _imageProducts[imageId] = productId;

    /// <summary>
    /// Images not seen through GetProductAsync or an upload on this client throw, so callers must
    /// load the product first.
    /// </summary>
    private EntityId ProductOfImage(EntityId imageId) => _imageProducts.TryGetValue(imageId, out var p)
        ? p : throw new InvalidOperationException("الصورة مش معروفة، افتح المنتج من جديد.");

    /// <summary>منتج جديد — POST products/ بالاسم والسعر، ثم باقي الحقول بمسار التحديث نفسه.</summary>
    public async Task<EntityId> CreateProductAsync(ProductWrite product, CancellationToken ct = default)
    {
        // The create request carries only name, price, publish state, and the optional sku and
        // quantity. The product is published unless its status is explicitly Hidden, and a missing
        // name or price is sent as "" or 0.
        var body = new JsonObject
        {
            ["name"] = new JsonObject { ["ar"] = product.Name.TryGet(out var n) ? n : "" },
            ["price"] = product.Price.TryGet(out var price) ? price : 0,
            ["is_draft"] = false,
            ["is_published"] = !(product.Status.TryGet(out var st) && st == ProductStatus.Hidden),
        };
        if (product.Sku.TryGet(out var sku)) body["sku"] = sku;
        if (product.Quantity.TryGet(out var q)) body["quantity"] = q;
        using var resp = await SendAsync(HttpMethod.Post, "products/", Scope.Catalog, body, ct: ct);
        var id = new EntityId(Str((await ReadJsonAsync(resp, ct))?["id"]));
        // The same ProductWrite is then passed to UpdateProductAsync with the new id, so the
        // created product also receives the fields the create body omits.
        await UpdateProductAsync(id, product, ct);
        return id;
    }

    /// <summary>
    /// The reply is read, but its content is not used.
    /// </summary>
    public async Task DeleteProductAsync(EntityId productId, CancellationToken ct = default)
    {
        using var resp = await SendAsync(HttpMethod.Delete, $"products/{productId.Value}/", Scope.Catalog, ct: ct);
        await ReadJsonAsync(resp, ct);
    }

    /// <summary>
    /// Reads the whole file into memory and uses its file name for the upload.
    /// </summary>
    public async Task<EntityId> AttachImageAsync(EntityId productId, string filePath, bool main, CancellationToken ct = default)
        => await AttachImageBytesAsync(productId, await File.ReadAllBytesAsync(filePath, ct), Path.GetFileName(filePath), main, ct);

    /// <summary>رفع صورة للمنتج — multipart بحقل image، والرئيسية ترتيبها صفر.</summary>
    public async Task<EntityId> AttachImageBytesAsync(EntityId productId, byte[] bytes, string fileName, bool main, CancellationToken ct = default)
    {
        // Form builds a new multipart body each time it is invoked and is handed to
        // SendContentAsync as a delegate rather than as a built body.
        HttpContent Form()
        {
            var form = new MultipartFormDataContent();
            form.Add(new ByteArrayContent(bytes), "image", string.IsNullOrWhiteSpace(fileName) ? "image.jpg" : fileName);
            // Only the main image sends display_order 0; other images send no order field.
            if (main) form.Add(new StringContent("0"), "display_order");
            return form;
        }
        using var resp = await SendContentAsync(HttpMethod.Post, $"products/{productId.Value}/images/", Scope.Catalog, Form, null, ct);
        var id = new EntityId(Str((await ReadJsonAsync(resp, ct))?["id"]));
        // The new image id is mapped to its product so it can be updated or deleted later without
        // reloading the product.
        RememberImage(id, productId);
        return id;
    }

    /// <summary>زد بترفع الصور كملفات: الصورة تُنزَّل من رابطها ثم تُرفع.</summary>
    public async Task AttachImageByUrlAsync(EntityId productId, string url, bool main = false, CancellationToken ct = default)
    {
        // The image is downloaded with the shared HttpClient and then re-uploaded. A URL path
        // ending in a slash yields an empty name, which AttachImageBytesAsync turns into
        // image.jpg.
        var bytes = await _http.GetByteArrayAsync(url, ct);
        var name = Path.GetFileName(new Uri(url).AbsolutePath);
        await AttachImageBytesAsync(productId, bytes, name, main, ct);
    }

    /// <summary>
    /// Nothing is sent unless the image becomes main or a sort is given. Main wins over sort, so
    /// main true with sort 4 still sends 0.
    /// </summary>
    public async Task UpdateImageAsync(EntityId imageId, bool? main = null, int? sort = null, CancellationToken ct = default)
    {
        if (main != true && sort is null) return;
        var body = new JsonObject { ["display_order"] = main == true ? 0 : sort!.Value };
        using var resp = await SendAsync(HttpMethod.Patch, $"products/{ProductOfImage(imageId).Value}/images/{imageId.Value}/", Scope.Catalog, body, ct: ct);
        await ReadJsonAsync(resp, ct);
    }

    /// <summary>
    /// The mapping is removed only after the delete reply has been read, so it stays in place if
    /// either step throws.
    /// </summary>
    public async Task DeleteImageAsync(EntityId imageId, CancellationToken ct = default)
    {
        using var resp = await SendAsync(HttpMethod.Delete, $"products/{ProductOfImage(imageId).Value}/images/{imageId.Value}/", Scope.Catalog, ct: ct);
        await ReadJsonAsync(resp, ct);
        _imageProducts.TryRemove(imageId, out _);
    }

    /// <summary>
    /// كل معرّفات المنتجات عبر الصفحات؛ null عند الفشل أو عند تجاوز الحد الأقصى.
    /// </summary>
    public async Task<HashSet<EntityId>?> TryListAllProductIdsAsync(int maxProducts = 20000, CancellationToken ct = default)
    {
        try
        {
            // Duplicate ids collapse in the set, and any exception during paging returns null.
            var ids = new HashSet<EntityId>();
            var page = 1;
            while (true)
            {
                using (var resp = await SendAsync(HttpMethod.Get,
                    $"products/?page={page}&page_size={MaxPageSize}", Scope.Catalog, ct: ct))
                {
                    var node = await ReadJsonAsync(resp, ct);
                    if (node?["results"] is not JsonArray results || results.Count == 0)
                    {
                        break;
                    }
                    foreach (var child in results)
                    {
                        var productId = new EntityId(Str(child?["id"]));
                        if (!productId.IsEmpty)
                        {
                            ids.Add(productId);
                        }
                    }
                    // The cap is checked after each page, so with maxProducts 20000 the scan
                    // returns null once 20001 ids are gathered.
                    if (ids.Count > maxProducts)
                    {
                        return null;
                    }
                    // Paging continues only while ReadCursor reports more results and no page
                    // comes back empty.
                    if (!ReadCursor(node!).HasMore)
                    {
                        break;
                    }
                }
                page++;
            }
            return ids;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// بحث SKU خفيف لفحص التكرار: الصفحة الأولى (25) من بحث زد ثم مطابقة SKU تامة.
    /// </summary>
    public async Task<EntityId> TryFindProductIdBySkuAsync(string sku, CancellationToken ct = default)
    {
        // A null or blank SKU returns EntityId.None without a request.
        var needle = (sku ?? "").Trim();
        if (needle.Length == 0)
        {
            return EntityId.None;
        }
        try
        {
            // Only the first 25 search results are checked, so a matching product ranked below
            // them is not found.
            using var resp = await SendAsync(HttpMethod.Get,
                "products/?page=1&page_size=25&q=" + Uri.EscapeDataString(needle),
                Scope.Catalog, ct: ct);
            if (await ReadJsonAsync(resp, ct) is not JsonObject node
                || node["results"] is not JsonArray results)
            {
                return EntityId.None;
            }
            foreach (var child in results)
            {
                // The match is exact after trimming but ignores case, and the first match wins;
                // any error gives EntityId.None.
                if (string.Equals(Str(child?["sku"]).Trim(), needle, StringComparison.OrdinalIgnoreCase))
                {
                    return new EntityId(Str(child?["id"]));
                }
            }
            return EntityId.None;
        }
        catch (Exception)
        {
            return EntityId.None;
        }
    }

    /// <summary>منتج زد → عنصر قائمة.</summary>
    internal static ProductListItem? MapListItem(JsonNode n)
    {
        // Non-object nodes and products without an id map to null.
        if (n is not JsonObject o)
        {
            return null;
        }
        var id = new EntityId(Str(o["id"]));
        if (id.IsEmpty)
        {
            return null;
        }
        // Status and quantity come from StatusOf and QuantityOf, and the image is the first image
        // with a non-blank URL.
        return new ProductListItem
        {
            Id = id,
            Name = Localized(o["name"]),
            Sku = Str(o["sku"]),
            Barcode = Str(o["barcode"]),
            Status = StatusOf(o),
            Quantity = QuantityOf(o),
            UnlimitedQuantity = JBool(o["is_infinite"]),
            PriceAmount = Num(o["price"]) ?? 0,
            SalePrice = Num(o["sale_price"]),
            Currency = Str(o["currency"]),
            ImageUrl = FirstImageUrl(o),
            Url = Str(o["html_url"]),
            HasVariants = JBool(o["has_options"])
        };
    }

    /// <summary>منتج زد → تفاصيل.</summary>
    internal static ProductDetail MapDetail(JsonNode n, string language = "ar")
    {
        // A non-object node is treated as an empty object, so the detail gets default values
        // instead of throwing.
        var o = n as JsonObject ?? new JsonObject();
        // A missing weight unit defaults to kg, and the description comes from short_description
        // in the requested language.
        var d = new ProductDetail
        {
            Id = new EntityId(Str(o["id"])),
            Name = LocalizedIn(o["name"], language),
            Description = LocalizedIn(o["short_description"], language),
            Sku = Str(o["sku"]),
            Gtin = Str(o["barcode"]),
            Price = Num(o["price"]) ?? 0,
            SalePrice = Num(o["sale_price"]),
            Quantity = QuantityOf(o),
            UnlimitedQuantity = JBool(o["is_infinite"]),
            Status = StatusOf(o),
            Currency = Str(o["currency"]),
            MainImageUrl = FirstImageUrl(o),
            Weight = Num(o["weight"]?["value"]),
            WeightType = Str(o["weight"]?["unit"]) is { Length: > 0 } wt ? wt : "kg",
            RequireShipping = JBool(o["requires_shipping"]),
            MetaTitle = LocalizedIn(o["seo"]?["title"], language),
            MetaDescription = LocalizedIn(o["seo"]?["description"], language),
            MetaUrl = Str(o["slug"]),
            MaxQtyPerOrder = Num(o["purchase_restrictions"]?["max_quantity_per_cart"])
        };
        if (o["categories"] is JsonArray cats)
        {
            foreach (var child in cats)
            {
                var id = new EntityId(Str(child?["id"]));
                // Only numeric category ids are kept.
                if (id.IsNumeric)
                {
                    d.CategoryIds.Add(id.AsLong);
                }
            }
        }
        if (o["images"] is JsonArray imgs)
        {
            foreach (var child in imgs)
            {
                // An image is main only when its display_order is 0. A missing order counts as 1,
                // so such an image is not main.
                d.Images.Add(new ProductImage
                {
                    Id = new EntityId(Str(child?["id"])),
                    Url = ImageUrl(child?["image"]),
                    // الرئيسية: display_order صفر.
                    Main = (Num(child?["display_order"]) ?? 1) == 0
                });
            }
        }
        return d;
    }

    /// <summary>حالة العرض — is_draft له أولوية على is_published.</summary>
    internal static string StatusOf(JsonObject o)
    {
        // A draft wins first, then an explicit is_published false; a missing is_published does not
        // hide the product.
        if (JBool(o["is_draft"]))
        {
            return "hidden";
        }
        // عدم النشر يتفوق على المخزون: منتج غير منشور بمخزون صفر «مخفي» لا «غير متوفر».
        if (o["is_published"] is { } pub && pub.GetValueKind() == JsonValueKind.False)
        {
            return "hidden";
        }
        if (JBool(o["is_infinite"])) // مخزون غير محدود دائماً متاح
        {
            return "sale";
        }
        // Finite stock maps to sale when the quantity is above 0 and to out otherwise; for
        // example, quantity 0 gives out.
        return QuantityOf(o) > 0 ? "sale" : "out";
    }

    /// <summary>مجموع الكميات من المخازن؛ وصفر إن وُجد مخزن غير محدود.</summary>
    internal static double QuantityOf(JsonObject o)
    {
        // Stock entries are summed by available_quantity; for example, 5 and 3 give 8. Entries
        // without that field are skipped, and if none has it, the product-level quantity is used.
        if (o["stocks"] is JsonArray stocks && stocks.Count > 0)
        {
            var sum = 0.0;
            var any = false;
            foreach (var child in stocks)
            {
                // One unlimited stock makes the whole result 0; the unlimited state itself is read
                // elsewhere from the product's is_infinite field.
                if (JBool(child?["is_infinite"]))
                {
                    return 0;
                }
                if (Num(child?["available_quantity"]) is { } q)
                {
                    sum += q;
                    any = true;
                }
            }
            if (any)
            {
                return sum;
            }
        }
        return Num(o["quantity"]) ?? 0;
    }

    /// <summary>رابط الصورة — نص مباشر أو كائن يحوي large/full_size/medium/small/thumbnail.</summary>
    internal static string ImageUrl(JsonNode? img)
    {
        // A null node gives "", and a plain JSON value is used directly as the URL.
        if (img is null)
        {
            return "";
        }
        if (img is JsonValue)
        {
            return Str(img);
        }
        // Size keys are tried in the listed order, so large wins over thumbnail when both are
        // present.
        foreach (var size in new[] { "large", "full_size", "medium", "small", "thumbnail" })
        {
            var v = Str(img[size]);
            if (!string.IsNullOrWhiteSpace(v))
            {
                return v;
            }
        }
        return "";
    }

    /// <summary>
    /// Returns the first image whose URL is non-blank, or null when there is no images array or no
    /// usable URL.
    /// </summary>
    private static string? FirstImageUrl(JsonObject o)
    {
        if (o["images"] is not JsonArray imgs)
        {
            return null;
        }
        foreach (var img in imgs)
        {
            var url = ImageUrl(img?["image"]);
            if (!string.IsNullOrWhiteSpace(url))
            {
                return url;
            }
        }
        return null;
    }
}
