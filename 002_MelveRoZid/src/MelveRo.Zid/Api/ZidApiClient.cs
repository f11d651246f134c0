using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using MelveRo.Core;
using MelveRo.Core.Abstractions;
using MelveRo.Core.Models;
using MelveRo.Core.Models.Write;
using MelveRo.Core.Services;

namespace MelveRo.Zid.Api;

/// <summary>
/// زد — Manager API: api.zid.sa/v1 (نفس العرض لمدراء المتاجر، صلاحية Managers).
/// </summary>
public sealed partial class ZidApiClient : IStoreApi
{
    // تحديث جزئي — حقل اللغة مزدوج {ar,en}.
    public async Task UpdateProductAsync(EntityId id, ProductWrite p, CancellationToken ct = default)
    {
        if (id.IsEmpty) throw new ArgumentException("معرّف منتج فاضي", nameof(id));
        var body = new JsonObject();
        // المنتج المحفوظ في زد يُقرأ مرة واحدة عند أول حاجة له.
        JsonNode? current = null;
        var currentRead = false;
        async Task<JsonNode?> EnCurrentAsync()
        {
            if (!currentRead) { current = await GetProductNodeAsync(id, ct); currentRead = true; }
            return current;
        }
        if (p.Name.TryGet(out var name)) body["name"] = Loc(name, p.English.TryGet(out var eng) && eng.Name.TryGet(out var t) ? t : null);
        if (p.Description.TryGet(out var desc)) body["short_description"] = Loc(desc, EnglishDescription(p));
        if (p.Sku.TryGet(out var sku)) body["sku"] = sku;
        if (p.Gtin.TryGet(out var gtin)) body["barcode"] = gtin;
        if (p.CostPrice.TryGet(out var cost)) body["cost"] = cost;
        if (p.RequireShipping.TryGet(out var opd)) body["requires_shipping"] = opd;
        if (p.MetaUrl.TryGet(out var slug)) body["slug"] = slug;
        if (p.Weight.TryGet(out var weight)) body["weight"] = new JsonObject { ["value"] = weight, ["unit"] = p.WeightType.TryGet(out var wt) && wt.Length > 0 ? wt : "kg" };
        // SEO غنية (عنوان + وصف الصفحة) — {ar, en}؛ en كما في المحفوظ.
        if (p.MetaTitle.HasValue || p.MetaDescription.HasValue)
        {
            var en = await EnCurrentAsync();
            var seo = new JsonObject();
            if (p.MetaTitle.TryGet(out var seoT)) seo["title"] = Loc(seoT, EnglishOf(en?["seo"]?["title"]));
            if (p.MetaDescription.TryGet(out var seoD)) seo["description"] = Loc(seoD, EnglishOf(en?["seo"]?["description"]));
            body["seo"] = seo;
        }

        if (p.Status.TryGet(out var status))
        {
            body["is_published"] = status != ProductStatus.Hidden;
            body["is_draft"] = false;
        }

        var wantsPrice = p.Price.TryGet(out var price);
        var wantsSale = p.SalePrice.TryGet(out var sale);
        if (wantsPrice || wantsSale)
        {
            // السعر وحده يُبعث مع سعر التخفيض المحفوظ حتى لا يضيع.
            var cur = (wantsPrice && !wantsSale) ? await EnCurrentAsync() : null;
            if (wantsPrice) body["price"] = price;
            else body["sale_price"] = sale > 0 ? sale : null;
            if (wantsPrice && wantsSale) body["sale_price"] = sale > 0 ? sale : null;
            else if (wantsPrice && cur is not null)
                body["sale_price"] = Num(cur["sale_price"]) is double d && d > 0 ? d : null;
        }

        if (p.Quantity.TryGet(out var quantity))
        {
            if ((await EnCurrentAsync())?["stocks"] is JsonArray prevStocks && prevStocks.Count > 0)
            {
                // الكمية للفرع الأول، وباقي الفروع صفر.
                var arr = new JsonArray();
                var first = true;
                foreach (var s in prevStocks)
                {
                    var locId = Str(s?["location"]?["id"]);
                    if (locId.Length == 0) continue;
                    arr.Add(new JsonObject { ["location"] = locId, ["available_quantity"] = first ? quantity : 0d, ["is_infinite"] = false });
                    first = false;
                }
                if (arr.Count > 0) body["stocks"] = arr;
            }
        }

        if (p.MaxQuantityPerOrder.TryGet(out var maxQty))
        {
            // قراءة ثم إلحاق: الـ PATCH يستبدل الكائن كاملاً، وما يُبعث
            // وحده يفقد حقول الحدود الباقية.
            var prev = await EnCurrentAsync();
            var purchase = (prev?["purchase_restrictions"] as JsonObject)?.DeepClone() as JsonObject
                ?? new JsonObject();
            purchase["max_quantity_per_cart"] = maxQty > 0 ? maxQty : null;
            body["purchase_restrictions"] = purchase;
        }

        if (body.Count > 0)
        {
            using var resp = await SendAsync(HttpMethod.Patch, $"products/{id.Value}/", Scope.CatalogCounts, body, ct: ct);
            await ReadJsonAsync(resp, ct);
        }

        if (p.CategoryIds.TryGet(out var wanted))
            await SyncProductCategoriesAsync(id, wanted, ct);
    }

    /// <summary>
    /// مزامنة تصنيفات المنتج: قراءة الحالي ثم إضافة الناقص وحذف الزائد —
    /// واحداً واحداً.
    /// </summary>
    private async Task SyncProductCategoriesAsync(
        EntityId productId, IReadOnlyList<long> wanted, CancellationToken ct)
    {
        var want = wanted.Where(x => x > 0).Select(x => x.ToString()).ToHashSet();
        var have = new HashSet<string>();
        try
        {
            using var cur = await SendAsync(HttpMethod.Get, $"products/{productId.Value}/categories/", Scope.CatalogCounts, ct: ct);
            if (await ReadJsonAsync(cur, ct) is JsonObject o && o["results"] is JsonArray arr)
                foreach (var c in arr)
                {
                    var cid = Str(c?["id"]);
                    if (cid.Length > 0) have.Add(cid);
                }
        }
        catch (Exception ex) { Logger.Log($"تصنيفات المنتج: فشلت قراءة الحالي — {ex.Message}"); }

        foreach (var catId in want.Except(have))
        {
            using var add = await SendAsync(HttpMethod.Post, $"products/{productId.Value}/categories/",
                Scope.CatalogCounts, new JsonObject { ["id"] = catId }, ct: ct);
            await ReadJsonAsync(add, ct);
        }
        foreach (var catId in have.Except(want))
        {
            using var del = await SendAsync(HttpMethod.Delete, $"products/{productId.Value}/categories/{catId}/",
                Scope.CatalogCounts, ct: ct);
            del.Dispose();
        }
    }

    // SEO المنتج (العنوان والوصف) بالغلاف المزدوج {ar,en}؛ كل حقل ذُكر
    // وحده يُبعث (لا مسح صامت للآخر). الإنجليزي يبقى كما كان.
    public async Task UpdateProductSeoAsync(EntityId productId, string? title, string? description, CancellationToken ct = default)
    {
        if (productId.IsEmpty) return;
        if (title is null && description is null) return;
        var prev = await TryGetProductNodeAsync(productId, ct);
        var seo = new JsonObject();
        if (title is not null) seo["title"] = Loc(title, EnglishOf(prev?["seo"]?["title"]));
        if (description is not null) seo["description"] = Loc(description, EnglishOf(prev?["seo"]?["description"]));
        var body = new JsonObject { ["seo"] = seo };
        using var resp = await SendAsync(HttpMethod.Patch, $"products/{productId.Value}/", Scope.CatalogCounts, body, ct: ct);
        await ReadJsonAsync(resp, ct);
    }

    // المتغيّر يُحدَّث بمسار المنتج نفسه: السعر والرمز والكمية.
    public Task UpdateVariantAsync(EntityId variantId, double price, string sku, double quantity, CancellationToken ct = default)
        => UpdateProductAsync(variantId, new ProductWrite
        {
            Price = price,
            Sku = sku ?? "",
            Quantity = quantity,
        }, ct);

    static string? EnglishDescription(ProductWrite p)
        => p.English.TryGet(out var en) && en.Description.TryGet(out var d) ? d : null;

    /// <summary>الإنجليزي من حقل مزدوج {ar,en} — null لو غائب/فاضي.</summary>
    static string? EnglishOf(JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        var en = Str(o["en"]);
        return string.IsNullOrWhiteSpace(en) ? null : en;
    }

    /// <summary>غلاف عربي/إنجليزي؛ الإنجليزي الفاضي لا يُبعث.</summary>
    static JsonObject Loc(string? ar, string? en)
    {
        var o = new JsonObject { ["ar"] = ar ?? "" };
        if (!string.IsNullOrWhiteSpace(en)) o["en"] = en;
        return o;
    }

    private async Task<JsonNode?> TryGetProductNodeAsync(EntityId id, CancellationToken ct)
    {
        try { return await GetProductNodeAsync(id, ct); }
        catch (Exception) { return null; }   // نقص القراءة لا يمنع الكتابة
    }

    // هوية المتجر من ملف المدير نفسه
    // (/managers/account/profile → user.store = المتجر الذي أصدر التوكن).
    public async Task<StoreInfo?> TryGetStoreInfoAsync(CancellationToken ct = default)
    {
        try
        {
            var s = await TryGetStoreNodeAsync(ct);
            if (s is null) return null;
            var id = JLong(s["id"]);
            var nm = Localized(s["title"]);
            var username = Str(s["username"]);
            var name = string.IsNullOrEmpty(nm) == false ? nm : username;
            var url = Str(s["url"]);
            var cur = Str(s["currency"]?["code"]);
            var currency = string.IsNullOrEmpty(cur) ? "SAR" : cur;
            var vat = Str(s["vat_number"]);
            var tax = Str(s["tax_number"]);
            return new StoreInfo(id, name, url, currency, string.IsNullOrEmpty(vat) ? tax : vat);
        }
        catch (Exception) { return null; }
    }

    public async Task<string?> TryGetStoreNameAsync(CancellationToken ct = default)
    {
        var s = await TryGetStoreNodeAsync(ct);
        if (s is null) return null;
        var nm = Localized(s["title"]);
        return string.IsNullOrWhiteSpace(nm) ? Str(s["username"]) : nm;
    }

    public async Task<StoreSeo?> TryGetStoreSeoAsync(CancellationToken ct = default)
    {
        var s = await TryGetStoreNodeAsync(ct);
        if (s is null) return null;
        var title = Str(s["meta_title"]);
        if (string.IsNullOrEmpty(title)) title = Str(s["meta_title_en"]);
        var desc = Str(s["meta_description"]);
        if (string.IsNullOrEmpty(desc)) desc = Str(s["meta_description_en"]);
        return new StoreSeo(title, desc, "");
    }

    // SEO المتجر (عنوان + وصف — قراءة: managers/account/profile
    // store.meta_title / meta_description). الكتابة:
    // PATCH /managers/store/settings بالحقلين.
    // meta_keywords لا نلمسه.
    public async Task<ReplyResult> UpdateStoreSeoAsync(StoreSeo seo, CancellationToken ct = default)
    {
        var body = new JsonObject
        {
            ["meta_title"] = seo.Title ?? "",
            ["meta_description"] = seo.Description ?? "",
        };
        try
        {
            using var resp = await SendAsync(HttpMethod.Patch, "managers/store/settings", Scope.Managers, body, ct: ct);
            if (resp.IsSuccessStatusCode)
            {
                _storeCache = null;   // القراءة التالية تعكس الحفظ
                return new ReplyResult(true, "اتحفظ SEO المتجر ✓");
            }
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                return new ReplyResult(false,
                    "التطبيق لسه ماخدش صلاحية تعديل إعدادات المتجر من زد. كلّم الدعم.");
            var err = ExtractError(await TryReadJsonAsync(resp, ct));
            return new ReplyResult(false, err.Length > 0 ? err : "تعذّر حفظ SEO المتجر.");
        }
        catch (Exception ex) { return new ReplyResult(false, "تعذّر حفظ SEO المتجر: " + ex.Message); }
    }

    // زد ما فيه طلب تصدير ملف.
    public Task<string?> RequestExportAsync(string type, string format = "xlsx", CancellationToken ct = default)
        => Task.FromResult<string?>(null);

    // فروع المتجر (/locations/) — الأول هو الأساسي؛ الاسم محلول من {ar,en}
    // (Localized). فارغ عند الخطأ.
    public async Task<List<BranchInfo>> ListBranchesAsync(CancellationToken ct = default)
    {
        var list = new List<BranchInfo>();
        try
        {
            using var resp = await SendAsync(HttpMethod.Get, "locations/", Scope.CatalogCounts, ct: ct);
            if (await ReadJsonAsync(resp, ct) is JsonObject o && o["results"] is JsonArray arr)
            {
                var first = true;
                foreach (var n in arr)
                {
                    var id = new EntityId(Str(n?["id"]));
                    if (id.IsEmpty) continue;
                    var name = Localized(n?["name"]).Trim();
                    if (name.Length == 0) name = "فرع";
                    list.Add(new BranchInfo(id, name, first));
                    first = false;   // الأساسي أولاً
                }
            }
        }
        catch { /* ما فيه فروع أو الصلاحية — نكمل بلا */ }
        return list;
    }

    // جوال الزبون: {country_code,mobile} يُركَّب مع كود الدولة؛
    // وإلا نص من الحقل مباشرة.
    internal static string MobileOf(JsonNode? c)
    {
        var m = c?["mobile"];
        if (m is JsonObject mo)
        {
            var cc = Str(mo["country_code"]).Trim();
            var mn = Str(mo["mobile"]).Trim();
            return (cc.Length > 0 ? "+" + cc : "") + mn;
        }
        return Str(m).Trim();
    }

    // زبائن المتجر — القائمة (/managers/store/customers، Managers).
    public async Task<List<CustomerBrief>> ListCustomersAsync(string? keyword = null, int perPage = 25, CancellationToken ct = default)
        => (await ListCustomersPageAsync(keyword, 1, perPage, ct)).Items;

    public async Task<CustomersPage> ListCustomersPageAsync(string? keyword = null,
        int page = 1, int perPage = 25, CancellationToken ct = default)
    {
        var qp = new List<string>
        {
            "page=" + Math.Max(1, page),
            "page_size=" + Math.Clamp(perPage, 1, MaxPageSize),
        };
        if (!string.IsNullOrWhiteSpace(keyword))
            qp.Add("search=" + Uri.EscapeDataString(keyword.Trim()));
        using var resp = await SendAsync(HttpMethod.Get,
            "managers/store/customers?" + string.Join("&", qp), Scope.Managers, ct: ct);
        var root = await ReadJsonAsync(resp, ct);
        var list = new List<CustomerBrief>();
        if (root?["customers"] is JsonArray arr)
        {
            foreach (var n in arr)
            {
                var id = new EntityId(Str(n?["id"]));
                if (!id.IsNumeric) continue;
                list.Add(new CustomerBrief(id.AsLong,
                    NameOf(n) is { Length: > 0 } nm ? nm : Str(n?["mobile"]),
                    MobileOf(n)));
            }
        }
        var total = (int)(Num(root?["total_customers_count"]) ?? list.Count);
        var size = Math.Clamp(perPage, 1, MaxPageSize);
        return new CustomersPage(list, Math.Max(1, page),
            total <= 0 ? 1 : (int)Math.Ceiling(total / (double)size), total);
    }

    /// <summary>اسم الزبون في زد — name أو الأول + الأخير.</summary>
    internal static string NameOf(JsonNode? c)
    {
        var n = Str(c?["name"]).Trim();
        if (n.Length > 0) return n;
        return string.Join(' ', new[] { Str(c?["first_name"]), Str(c?["last_name"]) }
            .Where(x => !string.IsNullOrWhiteSpace(x))).Trim();
    }

    // كوبونات المتجر — قائمة بسيطة من managers/store/coupons (Managers).
    // المفعّلة فقط. نوع الخصم p|f، والمبالغ بعملة المتجر.
    public async Task<List<CouponInfo>> ListCouponsAsync(CancellationToken ct = default)
    {
        using var resp = await SendAsync(HttpMethod.Get,
            "managers/store/coupons?page=1&page_size=" + MaxPageSize, Scope.Managers, ct: ct);
        var root = await ReadJsonAsync(resp, ct);
        var currency = "SAR";
        try
        {
            var c = Str((await TryGetStoreNodeAsync(ct))?["currency"]?["code"]);
            if (!string.IsNullOrEmpty(c)) currency = c;
        }
        catch { }
        var list = new List<CouponInfo>();
        if (root?["coupons"] is JsonArray arr)
        {
            foreach (var n in arr)
            {
                var id = new EntityId(Str(n?["id"]));
                if (!id.IsNumeric) continue;
                if (Bool(n?["enabled"]) != true && Bool(n?["is_active"]) != true) continue;
                var disc = Str(n?["discount_type"]).Trim().ToLowerInvariant();
                list.Add(new CouponInfo(id.AsLong, Str(n?["code"]),
                    Localized(n?["name"]),
                    disc == "p" ? "percentage" : "fixed",
                    Num(n?["discount"]) ?? 0, currency,
                    Num(n?["total"]) is double tot and > 0 ? tot : null,
                    Num(n?["maximum_discount_value"]) is double mx and > 0 ? mx : null));
            }
        }
        return list;
    }

    // بيانات المتجر من /managers/account/profile — المتجر في user.store،
    // ويرجع للحقل القديم store. مخزّنة مؤقتاً حتى الحفظ التالي.
    private async Task<JsonNode?> TryGetStoreNodeAsync(CancellationToken ct)
    {
        if (_storeCache is not null) return _storeCache;
        try
        {
            using var resp = await SendAsync(HttpMethod.Get, "managers/account/profile", Scope.Managers, ct: ct);
            var p = await ReadJsonAsync(resp, ct);
            return _storeCache = p?["user"]?["store"] ?? p?["store"];
        }
        catch { return null; }
    }

    // الشحنات غير مدعومة هنا — صفحة فارغة.
    public Task<ShipmentsPage> ListShipmentsAsync(int page = 1, int perPage = 25,
        string? status = null, string? type = null, long? orderId = null,
        CancellationToken ct = default)
        => Task.FromResult(new ShipmentsPage([], 1, 1, 0));

    // الماركات والوسوم: قوائم فارغة.
    public Task<List<NamedItem>> ListBrandsAsync(CancellationToken ct = default) => Task.FromResult(new List<NamedItem>());
    public Task<List<NamedItem>> ListTagsAsync(CancellationToken ct = default) => Task.FromResult(new List<NamedItem>());

    // خيارات المنتج: متغيّرات المنتج من بنيته الكاملة.
    public async Task<List<VariantDetail>> GetProductVariantsFullAsync(EntityId productId, CancellationToken ct = default)
        => MapVariants(await GetProductNodeAsync(productId, ct));

    public async Task<List<(EntityId VariantId, List<EntityId> OptionValueIds)>> GetProductVariantsAsync(EntityId productId, CancellationToken ct = default)
        => MapVariants(await GetProductNodeAsync(productId, ct)).Select(v => (v.Id, v.ValueIds)).ToList();

    // المنتج بكامل بنيته.
    private async Task<JsonNode?> GetProductNodeAsync(EntityId productId, CancellationToken ct)
    {
        using var resp = await SendAsync(HttpMethod.Get, $"products/{productId.Value}/", Scope.CatalogCounts, ct: ct);
        return await ReadJsonAsync(resp, ct);
    }
}
