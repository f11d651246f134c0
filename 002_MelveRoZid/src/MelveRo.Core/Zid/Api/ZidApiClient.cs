using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveRo.Core.Abstractions;
using MelveRo.Core.Models;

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
        var code = StatusCodeOf(statusId);
        if (string.IsNullOrEmpty(code))
        {
            throw new ArgumentOutOfRangeException(nameof(statusId), "حالة طلب غير معروفة في زد");
        }

        var body = new JsonObject { ["order_status"] = code };
        if (!string.IsNullOrWhiteSpace(note))
        {
            body["note"] = note.Trim();
        }
        using var resp = await SendAsync(HttpMethod.Post, $"managers/store/orders/{orderId}/change-order-status",
            Scope.Managers, body, ct: ct);
        await ReadJsonAsync(resp, ct);
    }

    /// <summary>عنصر طلب من JsonNode.</summary>
    internal static OrderListItem? MapOrderListItem(JsonNode n)
    {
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
        var reference = string.IsNullOrEmpty(display) ? Str(o["order_number"]) : display;
        var referenceId = new EntityId(string.IsNullOrEmpty(reference) ? id.Value : reference!);
        var statusCode = StatusOfOrder(o);
        var statusIndex = Array.FindIndex(OrderStatuses, s => s.Code == statusCode);
        var item = new OrderListItem
        {
            Id = id.AsLong,
            ReferenceId = referenceId.AsLong,
            StatusId = statusIndex >= 0 ? statusIndex + 1 : 0,
            StatusSlug = statusCode,
            TotalAmount = Num(o["order_total"]) ?? Num(o["total"]) ?? Num(o["grand_total"]) ?? 0,
            Currency = Str(o["currency_code"]) is { Length: > 0 } cur1 ? cur1 : Str(o["currency"]),
            CustomerName = NameOf(o["customer"]),
            Mobile = MobileOf(o["customer"]),
            DateText = Str(o["created_at"]),
            PaymentMethod = PaymentOf(o),
            PaymentLabel = PaymentNameOf(o)
        };
        item.ItemsCount = o["products"] is JsonArray a ? a.Count
            : o["items"] is JsonArray b ? b.Count : 0;
        return item;
    }

    /// <summary>كود حالة الطلب (new/ready/cancelled…) من عقدة الحالة زد.</summary>
    internal static string StatusOfOrder(JsonObject o)
    {
        var st = o["order_status"] ?? o["status"];
        return st is null ? "" : (st is JsonObject stObj ? Str(stObj["code"]) : Str(st)).Trim().ToLowerInvariant();
    }

    /// <summary>اسم طريقة الدفع المترجم زد (payment.method.name) — يُعرض بدل الكود في قائمة الطلبات.</summary>
    internal static string PaymentNameOf(JsonObject o) =>
        Localized(o["payment"]?["method"]?["name"]).Trim();

    /// <summary>طريقة الدفع من طلب زد (payment.method.code: zid_cod / mada / visa …).</summary>
    internal static string PaymentOf(JsonObject o)
    {
        var p = o["payment"]?["method"] ?? o["payment_method"] ?? o["payment"];
        var code = (p is JsonObject pm ? Str(pm["code"]) : Str(p)).Trim().ToLowerInvariant();
        if (code.Length > 0)
        {
            return code is "zid_cod" or "cash_on_delivery" ? "cod" : code;
        }
        var status = o["payment_status"];
        return status is JsonObject s ? Str(s["code"]) : Str(status);
    }

    private async Task<ZidCheckoutCustomer?> FindCustomerAsync(long customerId, CancellationToken ct)
    {
        JsonObject? found = null;
        try
        {
            using var resp = await SendAsync(HttpMethod.Get,
                $"managers/store/customers?page=1&page_size={MaxPageSize}", Scope.Managers, ct: ct);
            var node = await ReadJsonAsync(resp, ct);
            if (node?["customers"] is JsonArray list)
            {
                foreach (var child in list)
                {
                    if (child is JsonObject candidate && new EntityId(Str(candidate["id"])).AsLong == customerId)
                    {
                        found = candidate;
                        break;
                    }
                }
            }
        }
        catch
        {
            return null;
        }
        if (found is null)
        {
            return null;
        }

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

    /// <summary>mobile {country_code, mobile} → مفتاح الاتصال + الجوال المحلي.</summary>
    internal static (string CountryCode, string Mobile) SplitMobile(JsonNode? c)
    {
        if (c?["mobile"] is JsonObject parts)
        {
            var cc0 = Str(parts["country_code"]).Trim().TrimStart('+');
            var m0 = Str(parts["mobile"]).Trim();
            if (cc0.Length > 0 && m0.Length > 0)
            {
                return (cc0, m0);
            }
        }
        var digits = new string(Str(c?["mobile"]).Where(char.IsDigit).ToArray());
        if (digits.Length == 0)
        {
            return ("966", "");
        }
        foreach (var cc in CountryCodes)
        {
            if (digits.StartsWith(cc, StringComparison.Ordinal) && digits.Length - cc.Length >= 8)
            {
                return (cc, digits[cc.Length..]);
            }
        }
        return ("966", digits.TrimStart('0'));
    }

    /// <summary>
    /// عنوان زد لعميل: من عنوان العميل أولاً، ثم من بيانات المتجر، وعند تعذرهما مدينة الرياض.
    /// </summary>
    private async Task<JsonObject> AddressForAsync(JsonObject customer, CancellationToken ct)
    {
        var lastOrder = customer["address"]
            ?? (customer["addresses"] as JsonArray)?.FirstOrDefault();
        var store = await TryGetStoreNodeAsync(ct);
        var city = Localized(lastOrder?["city"]?["name"]) is { Length: > 0 } cl
            ? cl
            : (Localized(store?["city"]?["name"]) is { Length: > 0 } c2 ? c2 : "الرياض");
        var street = Str(lastOrder?["street"]) is { Length: > 0 } sl
            ? sl : (Str(store?["address"]) is { Length: > 0 } b2 ? b2 : city);
        var area = Str(lastOrder?["district"]) is { Length: > 0 } d2 ? d2 : city;
        return new JsonObject
        {
            ["line_1"] = street,
            ["line_2"] = area,
            ["city_name"] = city,
            ["country_code"] = Str(store?["country"]?["code"]) is { Length: 2 } cc ? cc : "SA",
            ["meta"] = new JsonObject
            {
                ["postcode"] = Str(lastOrder?["postal_code"]), ["building_number"] = "",
                ["additional_number"] = "", ["city_name"] = city
            }
        };
    }

    /// <summary>
    /// المعرّفات الحقيقية في حساب زد: شحن (GET managers/store/delivery-options) ودفع
    /// (GET managers/store/payment-methods — التحصيل عند الاستلام أو الاستلام من الفرع مفضّلان).
    /// تُجلب مرة لكل جلسة زد.
    /// </summary>
    private async Task<(long Ship, long Pay)> CheckoutIdsAsync(CancellationToken ct)
    {
        if (_checkoutIds is { } fromCache)
        {
            return fromCache;
        }

        var ship = 0L;
        var pay = 0L;
        try
        {
            using var r = await SendAsync(HttpMethod.Get, "managers/store/delivery-options", Scope.Managers, ct: ct);
            var n = await ReadJsonAsync(r, ct);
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
            // الشحن يبقى 0
        }
        try
        {
            using var r = await SendAsync(HttpMethod.Get, "managers/store/payment-methods", Scope.Managers, ct: ct);
            var n = await ReadJsonAsync(r, ct);
            if (n?["payload"] is JsonArray all)
            {
                JsonNode? cashNode = null;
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
                var payInt = new EntityId(Str(cashNode?["id"]));
                if (payInt.IsNumeric)
                {
                    pay = payInt.AsLong;
                }
            }
        }
        catch
        {
            // الدفع يبقى 0
        }
        _checkoutIds = (ship, pay);
        return _checkoutIds.Value;
    }

    /// <summary>
    /// مبالغ الطلب من فاتورة زد: الرسوم الإضافية تُضاف إلى الشحن.
    /// null إن لم يكن للطلب إجمالي موجب.
    /// </summary>
    private static OrderAmounts? AmountsOf(JsonNode order)
    {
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
        var fees = ExtraFees(rows).Fees;
        var discount = InvoiceValue(rows, "discount") ?? 0.0;
        var shipping = (InvoiceValue(rows, "shipping") ?? 0.0) + fees;
        var tax = InvoiceValue(rows, "tax") ?? 0.0;

        double surcharge = 0.0;

        return new OrderAmounts(
            subTotal, discount, shipping, tax, surcharge, total,
            Str(o["currency_code"]) is { Length: > 0 } cur ? cur : "SAR",
            IsPaid: true);
    }

    public async Task<ProductsPage> ListProductsAsync(
        int page = 1, int perPage = 25, string? keyword = null, string? status = null,
        long? categoryId = null, CancellationToken ct = default)
    {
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
            "products/?" + string.Join("&", query), Scope.CatalogCounts, ct: ct);
        var node = await ReadJsonAsync(resp, ct);

        var items = new List<ProductListItem>();
        if (node?["results"] is JsonArray list)
        {
            foreach (var child in list)
            {
                if (MapListItem(child!) is { } item && MatchesStatus(item, status))
                {
                    items.Add(item);
                }
            }
        }
        var count = (int?)Num(node?["count"]) ?? items.Count;
        var effectivePageSize = Math.Clamp(perPage, 1, MaxPageSize);
        var total = count <= 0 ? 1 : (int)Math.Ceiling((double)count / effectivePageSize);
        return new ProductsPage(items, Math.Max(1, page), Math.Max(1, total), count);
    }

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
        if (id.IsEmpty)
        {
            return null;
        }
        try
        {
            using var resp = await SendAsync(HttpMethod.Get, "products/" + Uri.EscapeDataString(id.Value) + "/", Scope.CatalogCounts, ct: ct);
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

    public async Task<ProductDetail> GetProductAsync(EntityId id, string language, CancellationToken ct = default)
    {
        using var resp = await SendAsync(HttpMethod.Get, "products/" + Uri.EscapeDataString(id.Value) + "/", Scope.CatalogCounts,
            lang: string.IsNullOrWhiteSpace(language) ? "ar" : language, ct: ct);
        var detail = MapDetail(await ReadJsonAsync(resp, ct), string.IsNullOrWhiteSpace(language) ? "ar" : language);
        foreach (var img in detail.Images)
        {
            RememberImage(img.Id, detail.Id);
        }
        return detail;
    }

    /// <summary>
    /// كل معرّفات المنتجات عبر الصفحات؛ null عند الفشل أو عند تجاوز الحد الأقصى.
    /// </summary>
    public async Task<HashSet<EntityId>?> TryListAllProductIdsAsync(int maxProducts = 20000, CancellationToken ct = default)
    {
        try
        {
            var ids = new HashSet<EntityId>();
            var page = 1;
            while (true)
            {
                using (var resp = await SendAsync(HttpMethod.Get,
                    $"products/?page={page}&page_size={MaxPageSize}", Scope.CatalogCounts, ct: ct))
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
                    if (ids.Count > maxProducts)
                    {
                        return null;
                    }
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
        var needle = (sku ?? "").Trim();
        if (needle.Length == 0)
        {
            return EntityId.None;
        }
        try
        {
            using var resp = await SendAsync(HttpMethod.Get,
                "products/?page=1&page_size=" + 25 + "&q=" + Uri.EscapeDataString(needle),
                Scope.CatalogCounts, ct: ct);
            if (await ReadJsonAsync(resp, ct) is not JsonObject node
                || node["results"] is not JsonArray results)
            {
                return EntityId.None;
            }
            foreach (var child in results)
            {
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
        if (n is not JsonObject o)
        {
            return null;
        }
        var id = new EntityId(Str(o["id"]));
        if (id.IsEmpty)
        {
            return null;
        }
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
        var o = n as JsonObject ?? new JsonObject();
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
        return QuantityOf(o) > 0 ? "sale" : "out";
    }

    /// <summary>مجموع الكميات من المخازن؛ وصفر إن وُجد مخزن غير محدود.</summary>
    internal static double QuantityOf(JsonObject o)
    {
        if (o["stocks"] is JsonArray stocks && stocks.Count > 0)
        {
            var sum = 0.0;
            var any = false;
            foreach (var child in stocks)
            {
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
        if (img is null)
        {
            return "";
        }
        if (img is JsonValue)
        {
            return Str(img);
        }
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
