/*
 * Wraps the Zid HTTP API behind the store interface: every call goes through SendContentAsync,
 * which fetches tokens from the broker on each attempt, adds the manager headers, and retries once
 * after a forced token refresh and up to three times on HTTP 429. Responses are parsed by
 * ReadJsonAsync, which turns a failed status into StoreApiException carrying Zid's own message.
 * The static helpers Str, Num, Bool and Localized read loosely typed JSON, where numbers may
 * arrive as strings and text as {ar,en} pairs. Store profile data is cached in _storeCache until a
 * store SEO save clears it. Product writes may read the saved product first so that fields the
 * PATCH would replace are merged rather than lost.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using MelveRo.Core;
using MelveRo.Core.Abstractions;
using MelveRo.Core.Models;
using MelveRo.Core.Models.Write;
using MelveRo.Core.Services;
using MelveRo.Salla.Api;
using MelveRo.Zid.Auth;

namespace MelveRo.Zid.Api;

/// <summary>
/// زد — Manager API: api.zid.sa/v1 (نفس العرض لمدراء المتاجر، صلاحية Managers).
/// </summary>
public sealed partial class ZidApiClient : IStoreApi
{
    /// <summary>
    /// Paths are appended directly to this value, so callers pass them without a leading slash;
    /// some end in a slash and some do not, and each is used exactly as written.
    /// </summary>
    public const string BaseUrl = "https://api.zid.sa/v1/";

    /// <summary>توكنات زد كما يبنيها الوسيط: Authorization، وتوكن المدير (X-Manager-Token)، ورقم المتجر.</summary>
    public sealed record ZidTokens(string Authorization, string ManagerToken, string StoreId);

    /// <summary>مسارات managers/* بتوكن المدير؛ والكتالوج (products/ و locations/) برقم المتجر ودور المدير كمان.</summary>
    internal enum Scope { Managers, Catalog }

    /// <summary>
    /// Shared by every request; each request gets its own HttpRequestMessage, so no per-request
    /// headers are set on the client itself.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Source of the Authorization, manager and store tokens; asked again on every attempt so a
    /// refreshed token is picked up on the retry.
    /// </summary>
    private readonly ZidAuthBroker _broker;
    /// <summary>
    /// Store node from the manager profile; set only when a lookup returns a non-null node, and
    /// cleared only after a successful store SEO save.
    /// </summary>
    private JsonNode? _storeCache;

    public ZidApiClient(HttpClient http, ZidAuthBroker broker)
    {
        _http = http;
        _broker = broker;
    }

    /// <summary>
    /// Content is passed on as a factory rather than a ready instance, because each attempt
    /// disposes its request together with its content, and a retry needs a fresh body built from
    /// the same JsonObject.
    /// </summary>
    private Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, Scope scope, JsonObject? body = null,
        string? lang = null, CancellationToken ct = default)
        => SendContentAsync(method, path, scope, body == null ? null : () => new StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json"), lang, ct);

    /// <summary>يرسل بالتوكنات الحالية؛ 401 يجدّد التوكن مرة ويعيد، و429 يُعاد بعد الانتظار.</summary>
    private async Task<HttpResponseMessage> SendContentAsync(HttpMethod method, string path, Scope scope,
        Func<HttpContent>? content, string? lang, CancellationToken ct)
    {
        // Ensures the forced refresh happens at most once per call, so a persistent 401 is
        // returned to the caller instead of looping.
        var refreshed = false;
        // The attempt counter also advances on the 401 retry, so a refresh uses up one of the
        // slots that the 429 limit counts.
        for (var attempt = 1; ; attempt++)
        {
            var t = await _broker.GetTokensAsync(ct);
            using var req = new HttpRequestMessage(method, BaseUrl + path) { Content = content?.Invoke() };
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", t.Authorization);
            req.Headers.TryAddWithoutValidation("X-Manager-Token", t.ManagerToken);
            req.Headers.TryAddWithoutValidation("Accept", "application/json");
            req.Headers.TryAddWithoutValidation("Accept-Language", lang ?? "ar");
            if (scope == Scope.Catalog)
            {
                req.Headers.TryAddWithoutValidation("Store-Id", t.StoreId);
                req.Headers.TryAddWithoutValidation("Role", "Manager");
            }
            var resp = await _http.SendAsync(req, ct);
            // When the refresh reports failure, the 401 response falls through and is returned as
            // is, since it cannot match the 429 branch.
            if (resp.StatusCode == HttpStatusCode.Unauthorized && !refreshed)
            {
                refreshed = true;
                if (await _broker.ForceRefreshAccessTokenAsync(ct)) { resp.Dispose(); continue; }
            }
            // Retried while attempt is 1 to 3, so the fourth 429 is returned. Without Retry-After
            // the waits are 2, 4 and 6 seconds; a server delay above 30 seconds is capped at 30.
            if (resp.StatusCode == HttpStatusCode.TooManyRequests && attempt < 4)
            {
                var wait = resp.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(attempt * 2);
                resp.Dispose();
                await Task.Delay(wait > TimeSpan.FromSeconds(30) ? TimeSpan.FromSeconds(30) : wait, ct);
                continue;
            }
            return resp;
        }
    }

    /// <summary>Json الرد؛ عند فشل الطلب يرمي StoreApiException برسالة زد.</summary>
    internal static async Task<JsonNode?> ReadJsonAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        // The body is read before the status check so that a failure can carry the API's own
        // message.
        var json = await TryReadJsonAsync(resp, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var msg = ExtractError(json);
            // An empty extracted message falls back to a generic Arabic text that includes the
            // numeric status code.
            throw new StoreApiException((int)resp.StatusCode, msg.Length > 0 ? msg : $"خطأ من زد (HTTP {(int)resp.StatusCode}).");
        }
        return json;
    }

    /// <summary>Json بلا رمي — null لو الجسم فارغ أو غير صالح.</summary>
    internal static async Task<JsonNode?> TryReadJsonAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        // Any read or parse failure yields null instead of an exception, which lets error paths
        // and optional lookups carry on.
        try
        {
            var text = await resp.Content.ReadAsStringAsync(ct);
            return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
        }
        catch { return null; }
    }

    /// <summary>رسالة خطأ زد: message نصًا أو message.description، وأخطاء الحقول errors، أو detail؛ فارغة لو مفيش.</summary>
    internal static string ExtractError(JsonNode? node)
    {
        // Collects parts in order: message (plain text, or description inside a message object,
        // Arabic first), then each entry of errors, then detail; error is used only if nothing
        // else was found. Example: {"message":"x","errors":{"sku":["a","b"]}} gives "x" and "a ·
        // b" joined by a newline.
        if (node is not JsonObject o) return "";
        var parts = new List<string>();
        var m = o["message"];
        var msg = m is JsonObject mo ? Localized(mo["description"]) : Str(m);
        if (msg.Length > 0) parts.Add(msg);
        if (o["errors"] is JsonObject errs)
            foreach (var (_, v) in errs)
                parts.Add(v is JsonArray a ? string.Join(" · ", a.Select(Str)) : Str(v));
        if (Str(o["detail"]) is { Length: > 0 } detail) parts.Add(detail);
        if (parts.Count == 0 && Str(o["error"]) is { Length: > 0 } err) parts.Add(err);
        return string.Join("\n", parts.Where(p => p.Length > 0));
    }

    /// <summary>
    /// Only scalar values produce text; objects and arrays become empty strings, so callers can
    /// chain lookups without type checks.
    /// </summary>
    internal static string Str(JsonNode? n) => n is JsonValue ? n.ToString() : "";

    /// <summary>
    /// Accepts real JSON numbers, and also numeric strings parsed with invariant culture, so "12.5"
    /// gives 12.5 whatever the machine locale; anything else gives null.
    /// </summary>
    internal static double? Num(JsonNode? n)
    {
        if (n is not JsonValue v) return null;
        if (v.TryGetValue<double>(out var d)) return d;
        return double.TryParse(v.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d) ? d : null;
    }

    /// <summary>
    /// Besides JSON booleans, accepts "true"/"1"/"yes" and "false"/"0"/"no", ignoring case and
    /// surrounding spaces; other text gives null so callers can tell an unknown value from false.
    /// </summary>
    internal static bool? Bool(JsonNode? n)
    {
        if (n is not JsonValue v) return null;
        if (v.TryGetValue<bool>(out var b)) return b;
        var s = v.ToString().Trim().ToLowerInvariant();
        return s is "true" or "1" or "yes" ? true : s is "false" or "0" or "no" ? false : null;
    }

    /// <summary>
    /// Collapses unknown to false for fields where a missing flag means not set.
    /// </summary>
    internal static bool JBool(JsonNode? n) => Bool(n) ?? false;

    /// <summary>
    /// Truncates toward zero, so 12.9 becomes 12; missing or non-numeric values become 0, which
    /// callers treat as no id.
    /// </summary>
    internal static long JLong(JsonNode? n) => (long)(Num(n) ?? 0);

    /// <summary>نص من حقل مزدوج {ar,en} (العربي أولاً) أو من نص مباشر.</summary>
    internal static string Localized(JsonNode? n) => n is JsonObject o
        ? (Str(o["ar"]) is { Length: > 0 } ar ? ar : Str(o["en"]))
        : Str(n);

    /// <summary>النص باللغة المطلوبة من {ar,en}، وإلا الأخرى.</summary>
    internal static string LocalizedIn(JsonNode? n, string language) => n is JsonObject o
        ? (Str(o[language]) is { Length: > 0 } t ? t : Localized(o))
        : Str(n);

    // تحديث جزئي — حقل اللغة مزدوج {ar,en}.
    public async Task UpdateProductAsync(EntityId id, ProductWrite p, CancellationToken ct = default)
    {
        // Builds one partial PATCH body holding only the fields the write marks as present,
        // reading the saved product only when a merge needs it; category changes are synced
        // afterwards through their own endpoint.
        if (id.IsEmpty) throw new ArgumentException("معرّف منتج فاضي", nameof(id));
        var body = new JsonObject();
        // المنتج المحفوظ في زد يُقرأ مرة واحدة عند أول حاجة له.
        JsonNode? current = null;
        var currentRead = false;
        // Lazy, memoised read: the price, quantity, SEO and purchase-limit branches can all call
        // this and still trigger only one GET. Errors from that GET propagate out of
        // UpdateProductAsync.
        async Task<JsonNode?> SavedProductAsync()
        {
            if (!currentRead) { current = await GetProductNodeAsync(id, ct); currentRead = true; }
            return current;
        }
        // The English name is attached only when the write has an English part with a name;
        // otherwise Loc sends Arabic alone.
        if (p.Name.TryGet(out var name)) body["name"] = Loc(name, p.English.TryGet(out var eng) && eng != null && eng.Name.TryGet(out var t) ? t : null);
        if (p.Description.TryGet(out var desc)) body["short_description"] = Loc(desc, EnglishDescription(p));
        if (p.Sku.TryGet(out var sku)) body["sku"] = sku;
        if (p.Gtin.TryGet(out var gtin)) body["barcode"] = gtin;
        if (p.CostPrice.TryGet(out var cost)) body["cost"] = cost;
        if (p.RequireShipping.TryGet(out var requiresShipping)) body["requires_shipping"] = requiresShipping;
        if (p.MetaUrl.TryGet(out var slug)) body["slug"] = slug;
        // The weight unit defaults to kg when no unit or an empty unit is given.
        if (p.Weight.TryGet(out var weight)) body["weight"] = new JsonObject { ["value"] = weight, ["unit"] = p.WeightType.TryGet(out var wt) && wt.Length > 0 ? wt : "kg" };
        // SEO غنية (عنوان + وصف الصفحة) — {ar, en}؛ en كما في المحفوظ.
        if (p.MetaTitle.HasValue || p.MetaDescription.HasValue)
        {
            // Only the English halves are taken from the saved product, so changing the Arabic SEO
            // text keeps the existing English text.
            var saved = await SavedProductAsync();
            var seo = new JsonObject();
            if (p.MetaTitle.TryGet(out var seoT)) seo["title"] = Loc(seoT, EnglishOf(saved?["seo"]?["title"]));
            if (p.MetaDescription.TryGet(out var seoD)) seo["description"] = Loc(seoD, EnglishOf(saved?["seo"]?["description"]));
            body["seo"] = seo;
        }

        if (p.Status.TryGet(out var status))
        {
            // Any status other than Hidden publishes the product, and setting a status always
            // clears the draft flag.
            body["is_published"] = status != ProductStatus.Hidden;
            body["is_draft"] = false;
        }

        var wantsPrice = p.Price.TryGet(out var price);
        var wantsSale = p.SalePrice.TryGet(out var sale);
        if (wantsPrice || wantsSale)
        {
            // السعر وحده يُبعث مع سعر التخفيض المحفوظ حتى لا يضيع.
            var cur = (wantsPrice && !wantsSale) ? await SavedProductAsync() : null;
            if (wantsPrice) body["price"] = price;
            else body["sale_price"] = sale > 0 ? sale : null;
            if (wantsPrice && wantsSale) body["sale_price"] = sale > 0 ? sale : null;
            else if (wantsPrice && cur is not null)
                body["sale_price"] = Num(cur["sale_price"]) is double d && d > 0 ? d : null;
        }

        if (p.Quantity.TryGet(out var quantity))
        {
            // Quantity is sent only if the product already has stock rows; with none, the quantity
            // part of the write is dropped.
            if ((await SavedProductAsync())?["stocks"] is JsonArray prevStocks && prevStocks.Count > 0)
            {
                // الكمية للفرع الأول، وباقي الفروع صفر.
                var arr = new JsonArray();
                var first = true;
                foreach (var s in prevStocks)
                {
                    // Rows without a location id are skipped, and first changes only after a row
                    // is added, so the quantity goes to the first row that has an id. Example:
                    // rows A, B, C with quantity 5 give A=5, B=0, C=0, all finite.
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
            var prev = await SavedProductAsync();
            // The clone is required because a JsonNode that already has a parent cannot be
            // attached to another object; it also keeps every other restriction field in the body.
            var purchase = (prev?["purchase_restrictions"] as JsonObject)?.DeepClone() as JsonObject
                ?? new JsonObject();
            // A limit of zero or less is sent as null, which removes the per-cart maximum.
            purchase["max_quantity_per_cart"] = maxQty > 0 ? maxQty : null;
            body["purchase_restrictions"] = purchase;
        }

        // Skips the PATCH when nothing was set, so a write that only changes categories sends no
        // product request.
        if (body.Count > 0)
        {
            using var resp = await SendAsync(HttpMethod.Patch, $"products/{id.Value}/", Scope.Catalog, body, ct: ct);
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
        // Ids are compared as strings, because the ids read back from the API are collected as
        // text; non-positive ids are dropped.
        var want = wanted.Where(x => x > 0).Select(x => x.ToString()).ToHashSet();
        var have = new HashSet<string>();
        // A failed read is logged and leaves have empty, so every wanted category is then added
        // and none is removed.
        try
        {
            using var cur = await SendAsync(HttpMethod.Get, $"products/{productId.Value}/categories/", Scope.Catalog, ct: ct);
            if (await ReadJsonAsync(cur, ct) is JsonObject o && o["results"] is JsonArray arr)
                foreach (var c in arr)
                {
                    var cid = Str(c?["id"]);
                    if (cid.Length > 0) have.Add(cid);
                }
        }
        catch (Exception ex) { Logger.Log($"تصنيفات المنتج: فشلت قراءة الحالي — {ex.Message}"); }

        // Example: want {3,5} and have {5,7} give one POST for 3 and one DELETE for 7. A failed
        // add or delete throws and stops the remaining calls.
        foreach (var catId in want.Except(have))
        {
            using var add = await SendAsync(HttpMethod.Post, $"products/{productId.Value}/categories/",
                Scope.Catalog, new JsonObject { ["id"] = catId }, ct: ct);
            await ReadJsonAsync(add, ct);
        }
        foreach (var catId in have.Except(want))
        {
            using var del = await SendAsync(HttpMethod.Delete, $"products/{productId.Value}/categories/{catId}/",
                Scope.Catalog, ct: ct);
            await ReadJsonAsync(del, ct);
        }
    }

    // SEO المنتج (العنوان والوصف) بالغلاف المزدوج {ar,en}؛ كل حقل ذُكر
    // وحده يُبعث (لا مسح صامت للآخر). الإنجليزي يبقى كما كان.
    public async Task UpdateProductSeoAsync(EntityId productId, string? title, string? description, CancellationToken ct = default)
    {
        // Returns quietly when there is nothing to write or no id, instead of throwing like
        // UpdateProductAsync.
        if (productId.IsEmpty) return;
        if (title is null && description is null) return;
        // Uses the non-throwing read, so if the saved product cannot be fetched the English halves
        // are left out and the Arabic update still goes ahead.
        var prev = await TryGetProductNodeAsync(productId, ct);
        var seo = new JsonObject();
        if (title is not null) seo["title"] = Loc(title, EnglishOf(prev?["seo"]?["title"]));
        if (description is not null) seo["description"] = Loc(description, EnglishOf(prev?["seo"]?["description"]));
        var body = new JsonObject { ["seo"] = seo };
        using var resp = await SendAsync(HttpMethod.Patch, $"products/{productId.Value}/", Scope.Catalog, body, ct: ct);
        await ReadJsonAsync(resp, ct);
    }

    // المتغيّر يُحدَّث بمسار المنتج نفسه: السعر والرمز والكمية.
    public Task UpdateVariantAsync(EntityId variantId, double price, string sku, double quantity, CancellationToken ct = default)
        => UpdateProductAsync(variantId, new ProductWrite
        {
            Price = price,
            Sku = Opt.Text(sku),
            Quantity = quantity,
        }, ct);

    /// <summary>
    /// Returns the English description only when the write carries an English part that sets one.
    /// </summary>
    static string? EnglishDescription(ProductWrite p)
        => p.English.TryGet(out var en) && en != null && en.Description.TryGet(out var d) ? d : null;

    /// <summary>الإنجليزي من حقل مزدوج {ar,en} — null لو غائب/فاضي.</summary>
    static string? EnglishOf(JsonNode? node)
    {
        // Blank English text counts as absent, so Loc will not send an empty en.
        if (node is not JsonObject o) return null;
        var en = Str(o["en"]);
        return string.IsNullOrWhiteSpace(en) ? null : en;
    }

    /// <summary>غلاف عربي/إنجليزي؛ الإنجليزي الفاضي لا يُبعث.</summary>
    static JsonObject Loc(string? ar, string? en)
    {
        // A null Arabic value becomes an empty string, so the ar key is always present.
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
        // Any failure while mapping gives null, the same as having no store data.
        try
        {
            var s = await TryGetStoreNodeAsync(ct);
            if (s is null) return null;
            var id = JLong(s["id"]);
            var nm = Localized(s["title"]);
            var username = Str(s["username"]);
            // The store title (Arabic first) is preferred, with the username as the fallback name.
            var name = !string.IsNullOrEmpty(nm) ? nm : username;
            var url = Str(s["url"]);
            var cur = Str(s["currency"]?["code"]);
            // Currency defaults to SAR when the profile has no currency code.
            var currency = string.IsNullOrEmpty(cur) ? "SAR" : cur;
            var vat = Str(s["vat_number"]);
            var tax = Str(s["tax_number"]);
            // The VAT number is used when present, and the tax number otherwise.
            return new StoreInfo(id, name, url, currency, string.IsNullOrEmpty(vat) ? tax : vat);
        }
        catch (Exception) { return null; }
    }

    public async Task<string?> TryGetStoreNameAsync(CancellationToken ct = default)
    {
        var s = await TryGetStoreNodeAsync(ct);
        if (s is null) return null;
        var nm = Localized(s["title"]);
        // Same name rule as TryGetStoreInfoAsync: the localized title, else the username.
        return string.IsNullOrWhiteSpace(nm) ? Str(s["username"]) : nm;
    }

    public async Task<StoreSeo?> TryGetStoreSeoAsync(CancellationToken ct = default)
    {
        var s = await TryGetStoreNodeAsync(ct);
        if (s is null) return null;
        var title = Str(s["meta_title"]);
        // Each field falls back to its _en counterpart when the main value is empty; the third
        // StoreSeo value is always empty here.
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
        // Both fields are always sent, with null turned into an empty string, so leaving a field
        // null clears it in the store.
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
                // Clearing the cache makes the next profile lookup fetch again, so reads show the
                // saved values.
                _storeCache = null;   // القراءة التالية تعكس الحفظ
                return new ReplyResult(true, "اتحفظ SEO المتجر ✓");
            }
            // By this point SendContentAsync has already refreshed the token once, so a 401 is
            // treated as missing permission and gets its own message.
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                return new ReplyResult(false,
                    "التطبيق لسه ماخدش صلاحية تعديل إعدادات المتجر من زد. كلّم الدعم.");
            var err = ExtractError(await TryReadJsonAsync(resp, ct));
            // Falls back to a generic message when Zid's error body has no usable text.
            return new ReplyResult(false, err.Length > 0 ? err : "تعذّر حفظ SEO المتجر.");
        }
        catch (Exception ex) { return new ReplyResult(false, "تعذّر حفظ SEO المتجر: " + ex.Message); }
    }

    // زد ما فيه طلب تصدير ملف: القائمة فاضية فصفحة SEO تخفي الخانة.
    public IReadOnlyList<(string Type, string Label)> ExportTypes { get; } = Array.Empty<(string, string)>();

    /// <summary>
    /// Always completes with null, matching the empty ExportTypes list.
    /// </summary>
    public Task<string?> RequestExportAsync(string type, string format = "xlsx", CancellationToken ct = default)
        => Task.FromResult<string?>(null);

    // فروع المتجر (/locations/) — الأول هو الأساسي؛ الاسم محلول من {ar,en}
    // (Localized). فارغ عند الخطأ.
    public async Task<List<BranchInfo>> ListBranchesAsync(CancellationToken ct = default)
    {
        // Returns an empty list when the request or the parse fails, so callers go on without
        // branches.
        var list = new List<BranchInfo>();
        try
        {
            using var resp = await SendAsync(HttpMethod.Get, "locations/", Scope.Catalog, ct: ct);
            if (await ReadJsonAsync(resp, ct) is JsonObject o && o["results"] is JsonArray arr)
            {
                // The first entry with a non-empty id is marked primary; entries without an id
                // neither count nor consume the flag.
                var first = true;
                foreach (var n in arr)
                {
                    var id = new EntityId(Str(n?["id"]));
                    if (id.IsEmpty) continue;
                    var name = Localized(n?["name"]).Trim();
                    // A blank name gets a fixed Arabic placeholder label.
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
        // An object is joined as "+" plus country code plus number, for example country_code 20
        // and mobile 123 give "+20123"; with no country code only the number is returned.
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
        // Page is at least 1 and page size stays within 1..MaxPageSize, so callers may pass zero
        // or values that are too large.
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
                // Customers whose id is not numeric are left out, because CustomerBrief takes a
                // long id.
                if (!id.IsNumeric) continue;
                // Customers without a name show their mobile number as the display name.
                list.Add(new CustomerBrief(id.AsLong,
                    NameOf(n) is { Length: > 0 } nm ? nm : MobileOf(n),
                    MobileOf(n)));
            }
        }
        // Without a total from the API, the count of rows on this page is used. Example: total 51
        // with size 25 gives 3 pages; a total of zero or less still reports 1 page.
        var total = (int)(Num(root?["total_customers_count"]) ?? list.Count);
        var size = Math.Clamp(perPage, 1, MaxPageSize);
        return new CustomersPage(list, Math.Max(1, page),
            total <= 0 ? 1 : (int)Math.Ceiling(total / (double)size), total);
    }

    /// <summary>اسم الزبون في زد — name أو الأول + الأخير.</summary>
    internal static string NameOf(JsonNode? c)
    {
        // Uses name if present, otherwise first and last name joined by one space, leaving out
        // blank parts.
        var n = Str(c?["name"]).Trim();
        if (n.Length > 0) return n;
        return string.Join(' ', new[] { Str(c?["first_name"]), Str(c?["last_name"]) }
            .Where(x => !string.IsNullOrWhiteSpace(x))).Trim();
    }

    // كوبونات المتجر — قائمة بسيطة من managers/store/coupons (Managers).
    // المفعّلة فقط. نوع الخصم p|f، والمبالغ بعملة المتجر.
    public async Task<List<CouponInfo>> ListCouponsAsync(CancellationToken ct = default)
    {
        // Only the first page is requested, at the largest allowed size, so coupons beyond it are
        // not listed.
        using var resp = await SendAsync(HttpMethod.Get,
            "managers/store/coupons?page=1&page_size=" + MaxPageSize, Scope.Managers, ct: ct);
        var root = await ReadJsonAsync(resp, ct);
        var currency = "SAR";
        try
        {
            // Currency comes from the cached store profile, falling back to SAR if the lookup
            // fails or has no code.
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
                // A coupon counts as active if either enabled or is_active is true; a missing or
                // false value in both skips it.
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
        // Only a non-null node is cached, so a failed or empty lookup is tried again on the next
        // call.
        if (_storeCache is not null) return _storeCache;
        try
        {
            using var resp = await SendAsync(HttpMethod.Get, "managers/account/profile", Scope.Managers, ct: ct);
            var p = await ReadJsonAsync(resp, ct);
            // Reads user.store first and falls back to a top-level store node.
            return _storeCache = p?["user"]?["store"] ?? p?["store"];
        }
        catch { return null; }
    }

    // الشحنات غير مدعومة هنا — صفحة فارغة.
    public Task<ShipmentsPage> ListShipmentsAsync(int page = 1, int perPage = 25,
        string? status = null, string? type = null, long? orderId = null,
        CancellationToken ct = default)
        => Task.FromResult(new ShipmentsPage([], 1, 1, 0));

    // العمليات المالية غير مدعومة هنا — صفحة فارغة.
    public Task<TransactionsPage> ListTransactionsAsync(int page = 1, int perPage = 50, string? status = null,
        string? fromDate = null, string? toDate = null, CancellationToken ct = default)
        => Task.FromResult(new TransactionsPage([], 1, 1, 0));

    // ── التصنيفات (managers/store/categories) ─────────────────────────────

    public async Task<List<CategoryItem>> ListCategoriesAsync(CancellationToken ct = default)
        => (await ListCategoriesDetailedAsync(ct))
            .Select(c => new CategoryItem(c.Id, c.Level > 0 ? "— " + c.Name : c.Name)).ToList();

    /// <summary>شجرة التصنيفات: كل تصنيف ثم أبناؤه (sub_categories) بعده مباشرة.</summary>
    public async Task<List<CategoryFull>> ListCategoriesDetailedAsync(CancellationToken ct = default)
    {
        // Flattens the tree depth first, so each category is followed at once by its descendants,
        // with parent id and depth level.
        using var resp = await SendAsync(HttpMethod.Get, "managers/store/categories", Scope.Managers, ct: ct);
        var root = await ReadJsonAsync(resp, ct);
        var list = new List<CategoryFull>();
        void Walk(JsonNode? arr, long? parent, int level)
        {
            // Recursion stops after level 5, so deeper sub-categories are left out.
            if (arr is not JsonArray a || level > 5) return;
            foreach (var c in a)
            {
                var id = JLong(c?["id"]);
                // An entry without an id is skipped together with its sub-categories, because the
                // recursion happens only after it is added.
                if (id == 0) continue;
                // Only an explicit is_published false marks a category hidden; a missing flag
                // counts as active.
                list.Add(new CategoryFull(id, Localized(c?["name"]), Bool(c?["is_published"]) == false ? "hidden" : "active",
                    parent, level, Str(c?["image"])));
                Walk(c?["sub_categories"], id, level + 1);
            }
        }
        Walk(root?["categories"], null, 0);
        return list;
    }

    public async Task<CategoryDetail> GetCategoryDetailAsync(long id, CancellationToken ct = default)
    {
        using var resp = await SendAsync(HttpMethod.Get, $"managers/store/categories/{id}/view", Scope.Managers, ct: ct);
        var c = (await ReadJsonAsync(resp, ct))?["category"];
        // A parent id of 0 or a missing one is reported as null, meaning a top-level category.
        var parent = JLong(c?["parent_id"]);
        return new CategoryDetail(LocalizedIn(c?["name"], "ar"), EnglishOf(c?["name"]) ?? "",
            Bool(c?["is_published"]) == false ? "hidden" : "active", parent > 0 ? parent : null, Str(c?["image"]));
    }

    /// <summary>جسم التصنيف: الاسم {ar,en} والأب والنشر — المحدّد فقط.</summary>
    private static JsonObject CategoryBody(CategoryWrite c)
    {
        // Only the fields the write sets are included, so an update leaves the other category
        // fields alone.
        var o = new JsonObject();
        var hasEn = c.EnglishName.TryGet(out var en);
        if (c.Name.TryGet(out var name)) o["name"] = Loc(name, hasEn ? en : null);
        else if (hasEn) o["name"] = new JsonObject { ["en"] = en };
        if (c.ParentId.TryGet(out var parent)) o["parent_id"] = parent;
        if (c.Status.TryGet(out var status)) o["is_published"] = status == CategoryStatus.Active;
        return o;
    }

    public async Task<long> CreateCategoryAsync(CategoryWrite category, CancellationToken ct = default)
    {
        using var resp = await SendAsync(HttpMethod.Post, "managers/store/categories/add", Scope.Managers, CategoryBody(category), ct: ct);
        // Returns 0 when the response has no category id.
        return JLong((await ReadJsonAsync(resp, ct))?["category"]?["id"]);
    }

    public async Task UpdateCategoryAsync(long id, CategoryWrite category, CancellationToken ct = default)
    {
        // This update endpoint takes POST on an /update path, not PATCH.
        using var resp = await SendAsync(HttpMethod.Post, $"managers/store/categories/{id}/update", Scope.Managers, CategoryBody(category), ct: ct);
        await ReadJsonAsync(resp, ct);
    }

    public async Task DeleteCategoryAsync(long id, CancellationToken ct = default)
    {
        // Failures surface as StoreApiException through ReadJsonAsync.
        using var resp = await SendAsync(HttpMethod.Delete, $"managers/store/categories/{id}", Scope.Managers, ct: ct);
        await ReadJsonAsync(resp, ct);
    }

    // ── السلال المتروكة (managers/store/abandoned-carts) ─────────────────

    public async Task<AbandonedCartsPage> ListAbandonedCartsAsync(int page = 1, int perPage = 25,
        string? keyword = null, CancellationToken ct = default)
    {
        // Page size is clamped to 1..MaxPageSize and the page number to at least 1, as with
        // customers.
        var size = Math.Clamp(perPage, 1, MaxPageSize);
        var qs = $"managers/store/abandoned-carts?page={Math.Max(1, page)}&page_size={size}";
        if (!string.IsNullOrWhiteSpace(keyword)) qs += "&search=" + Uri.EscapeDataString(keyword.Trim());
        using var resp = await SendAsync(HttpMethod.Get, qs, Scope.Managers, ct: ct);
        var root = await ReadJsonAsync(resp, ct);
        var list = new List<AbandonedCart>();
        if (root?["carts"] is JsonArray arr)
            foreach (var n in arr)
            {
                if (n == null) continue;
                // An unparseable date falls back to the current time, which makes that cart's age
                // 0 minutes.
                var created = DateTime.TryParse(Str(n["created_at"]), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d : DateTime.UtcNow;
                var name = Str(n["customer_name"]).Trim();
                list.Add(new AbandonedCart
                {
                    Id = JLong(n["id"]),
                    CustomerId = JLong(n["customer_id"]),
                    CustomerName = name.Length > 0 ? name : "زائر",
                    Mobile = Str(n["customer_mobile"]),
                    Email = Str(n["customer_email"]),
                    City = Localized(n["city"]?["name"]),
                    Total = Num(n["cart_total"]) ?? 0,
                    Currency = Str(n["currency_code"]),
                    ItemsCount = (int)(Num(n["products_count"]) ?? 0),
                    AgeMinutes = (int)Math.Max(0, (DateTime.UtcNow - created.ToUniversalTime()).TotalMinutes),
                    CheckoutUrl = Str(n["url"]),
                    CreatedAtText = Str(n["created_at"]),
                });
            }
        var total = (int)(Num(root?["count"]) ?? list.Count);
        // The page count is at least 1 even when the total is zero.
        return new AbandonedCartsPage(list, Math.Max(1, page), Math.Max(1, (int)Math.Ceiling(total / (double)size)), total);
    }

    // ── التقييمات (managers/store/reviews) — قراءة فقط على زد ────────────

    public async Task<FeedbacksPage> ListFeedbacksAsync(int page = 1, string? type = null, IReadOnlyList<int>? stars = null,
        bool? hasReply = null, bool? published = null, string? keyword = null, CancellationToken ct = default)
    {
        // Page size is fixed at MaxPageSize, and the type filter is not used in the query.
        var qs = $"managers/store/reviews?page={Math.Max(1, page)}&page_size={MaxPageSize}";
        if (!string.IsNullOrWhiteSpace(keyword)) qs += "&search=" + Uri.EscapeDataString(keyword.Trim());
        // published true maps to the published status and false to pending; null adds no filter.
        if (published is bool pub) qs += "&status=" + (pub ? "published" : "pending");
        if (hasReply is bool hr) qs += "&has_reply=" + (hr ? "true" : "false");
        // Each requested star rating adds its own rating[] parameter.
        foreach (var star in stars ?? Array.Empty<int>()) qs += "&rating[]=" + star;
        using var resp = await SendAsync(HttpMethod.Get, qs, Scope.Managers, ct: ct);
        var root = await ReadJsonAsync(resp, ct);
        var list = new List<Feedback>();
        if (root?["reviews"] is JsonArray arr)
            foreach (var n in arr)
            {
                if (n == null) continue;
                var created = Str(n["created_at"]);
                list.Add(new Feedback
                {
                    Id = new EntityId(Str(n["id"])),
                    Type = "rating",
                    Rating = (int)(Num(n["rating"]) ?? 0),
                    Content = Str(n["comment"]),
                    IsPublished = Str(n["status"]) == "published",
                    CustomerName = NameOf(n["customer"]),
                    ProductId = new EntityId(Str(n["product"]?["id"])),
                    ProductName = Localized(n["product"]?["name"]),
                    ReplyContent = Str(n["reply"]?["comment"]).Trim(),
                    CreatedAtText = created.Length >= 16 ? created[..16] : created,
                });
            }
        var total = (int)(Num(root?["total"]) ?? list.Count);
        return new FeedbacksPage(list, Math.Max(1, page), Math.Max(1, (int)Math.Ceiling(total / (double)MaxPageSize)), total);
    }

    // الرد والنشر مش متاحين لتطبيقات زد (الملف الشخصي FeedbackWriteSupported = false).
    public Task<ReplyResult> ReplyToFeedbackAsync(EntityId feedbackId, string content,
        EntityId existingReplyId = default, CancellationToken ct = default)
        => Task.FromResult(new ReplyResult(false, "الرد على التقييمات غير مدعوم على زد."));

    /// <summary>
    /// Always reports failure without calling the API.
    /// </summary>
    public Task<bool> SetFeedbackPublishedAsync(EntityId id, bool published, CancellationToken ct = default)
        => Task.FromResult(false);

    // الماركات والوسوم: قوائم فارغة.
    public Task<List<NamedItem>> ListBrandsAsync(CancellationToken ct = default) => Task.FromResult(new List<NamedItem>());
    /// <summary>
    /// Always returns a new empty list without calling the API.
    /// </summary>
    public Task<List<NamedItem>> ListTagsAsync(CancellationToken ct = default) => Task.FromResult(new List<NamedItem>());

    // خيارات المنتج: متغيّرات المنتج من بنيته الكاملة.
    public async Task<List<VariantDetail>> GetProductVariantsFullAsync(EntityId productId, CancellationToken ct = default)
        => MapVariants(await GetProductNodeAsync(productId, ct));

    /// <summary>
    /// Reuses MapVariants, keeping only each variant id and the ids of the option values that set
    /// it apart.
    /// </summary>
    public async Task<List<(EntityId VariantId, List<EntityId> OptionValueIds)>> GetProductVariantsAsync(EntityId productId, CancellationToken ct = default)
        => MapVariants(await GetProductNodeAsync(productId, ct)).Select(v => (v.Id, v.ValueIds)).ToList();

    /// <summary>
    /// خيار منتج بقيمه — POST products/{id}/options/؛ زد تبني منه نسخ المنتج. يرجع (اسم القيمة ← معرّفها).
    /// </summary>
    public async Task<Dictionary<string, EntityId>> CreateProductOptionAsync(EntityId productId, string name,
        List<string> values, CancellationToken ct = default)
    {
        // Both the option name and its values are sent as Arabic only.
        var body = new JsonObject
        {
            ["name"] = Loc(name, null),
            ["values"] = new JsonArray(values.Select(v => (JsonNode)Loc(v, null)).ToArray()),
        };
        using var resp = await SendAsync(HttpMethod.Post, $"products/{productId.Value}/options/", Scope.Catalog, body, ct: ct);
        var root = await ReadJsonAsync(resp, ct);
        // Keys are matched ignoring case; if two returned values share a name, the later id
        // replaces the earlier one.
        var map = new Dictionary<string, EntityId>(StringComparer.OrdinalIgnoreCase);
        if (root?["values"] is JsonArray arr)
            foreach (var v in arr)
                if (Localized(v?["name"]) is { Length: > 0 } vn) map[vn] = new EntityId(Str(v?["id"]));
        return map;
    }

    /// <summary>نسخ المنتج (variants) بأسعارها ومخزونها وقيم الخيارات اللي بتميّزها.</summary>
    private static List<VariantDetail> MapVariants(JsonNode? product)
    {
        // Returns an empty list when the product or its variants array is missing.
        var list = new List<VariantDetail>();
        if (product?["variants"] is not JsonArray arr) return list;
        foreach (var v in arr)
        {
            // Non-object entries are skipped, and a missing attributes array is treated as empty.
            if (v is not JsonObject o) continue;
            var attrs = (o["attributes"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
            list.Add(new VariantDetail(
                new EntityId(Str(o["id"])),
                attrs.Select(a => new EntityId(Str(a["value_id"]))).ToList(),
                Str(o["barcode"]), Str(o["sku"]), QuantityOf(o), JBool(o["is_infinite"]), Num(o["price"]) ?? 0,
                string.Join(" / ", attrs.Select(a => Localized(a["value"]))),
                attrs.Select(a => new VariantSelection { OptionId = new EntityId(Str(a["id"])), ValueId = new EntityId(Str(a["value_id"])) }).ToList()));
        }
        return list;
    }

    // المنتج بكامل بنيته.
    private async Task<JsonNode?> GetProductNodeAsync(EntityId productId, CancellationToken ct)
    {
        // Throws StoreApiException on a failed status; TryGetProductNodeAsync is the wrapper that
        // returns null instead.
        using var resp = await SendAsync(HttpMethod.Get, $"products/{productId.Value}/", Scope.Catalog, ct: ct);
        return await ReadJsonAsync(resp, ct);
    }
}
