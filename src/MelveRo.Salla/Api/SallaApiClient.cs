/*
 * Implements IStoreApi against the Salla admin REST API. Each public method builds a relative path
 * with a query string, or a JsonObject body, and sends it through SendAsync. The reply is parsed
 * with ReadJsonAsync, which throws StoreApiException on a failed status, or with TryReadJsonAsync,
 * which never throws, and then mapped into Core model records by static mappers. Those mappers
 * share a set of forgiving JSON readers (Prop, Money, Str, JNum, JLong, GetDouble) that turn
 * missing or oddly typed fields into 0, "" or null. SendAsync takes the bearer token from
 * SessionManager, refreshes it once on 401, and retries 429, network and server errors. The only
 * mutable instance state is two cached endpoint paths that lock onto the first candidate that
 * worked.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveRo.Core.Abstractions;
using MelveRo.Core.Models;
using MelveRo.Core.Models.Write;
using MelveRo.Core.Services;
using MelveRo.Salla.Auth;

namespace MelveRo.Salla.Api;

/// <summary>
/// عميل سلة. كل طلب يمر على SendAsync التي تحقن التوكن وإن جاء 401 تجدّده من SessionManager وتعيد المحاولة
/// دون أن يلاحظ من يستدعي الدالة أي شيء.
/// </summary>
public sealed class SallaApiClient : IStoreApi
{
    /// <summary>
    /// Shared client used by SendAsync and by the two multipart image uploads. Every request is
    /// built with an absolute URL, so nothing here relies on a BaseAddress being set.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Supplies tokens: GetValidAccessTokenAsync is called before every send attempt, and
    /// ForceRefreshAccessTokenAsync is called after the first 401 of a call.
    /// </summary>
    private readonly SessionManager _session;

    /// <summary>مسار التعليق على التقييم الذي أثبت عمله. يبدأ بقائمة المحاولات ثم يثبت أول مسار ينجح.</summary>
    private string? _replyCreatePath;
    /// <summary>مسار العمليات المالية الذي أثبت عمله.</summary>
    private string? _transactionsPath;

    /// <summary>
    /// Stores both dependencies as given. No request is made and no token is read until a method is
    /// called.
    /// </summary>
    public SallaApiClient(HttpClient http, SessionManager session)
    {
        _http = http;
        _session = session;
    }

    // ── أدوات قراءة متسامحة مع أشكال الاستجابة ─────────────────────────────────────

    /// <summary>عنصر فرعي من عقدة Json كيفما كان نوعها — يرجع null لو العقدة ليست كائناً أو العنصر غير موجود.</summary>
    private static JsonNode? Prop(JsonNode? n, string name)
        => n is JsonObject o ? o[name] : null;

    /// <summary>مبلغ مالي كيفما جاء: رقم متداخل {amount:{amount}}، أو {amount}، أو رقم مباشر — يرجع 0 لو تعذّر.</summary>
    private static double Money(JsonNode? n)
    {
        // Money trace: {amount:{amount:12.5,currency:"SAR"}} unwraps to {amount:12.5} and then to
        // 12.5. {amount:12.5} unwraps to the value 12.5, whose inner Prop is null, so that value
        // is used. A bare 12.5 has no "amount", so it is used as is. Null ends as JNum(null) = 0.
        var amt = Prop(n, "amount") ?? n;          // نفك الغلاف إن وُجد
        return JNum(Prop(amt, "amount") ?? amt);   // نجلب الرقم الداخلي إن وُجد وإلا القيمة نفسها
    }

    /// <summary>نص من Json كيفما كان النوع (رقم/منطقي) دون الفشل.</summary>
    private static string Str(JsonNode? n) => n?.ToString() ?? "";

    /// <summary>منطقي كيفما جاء من Json (منطقي أو نص) — بلا فشل.</summary>
    private static bool JBool(JsonNode? n)
    {
        // A missing field counts as false rather than throwing.
        if (n == null) return false;
        // GetValue<bool> throws for strings and numbers, which sends those shapes to the text
        // comparison below.
        try { return n.GetValue<bool>(); }
        catch
        {
            // Lowercased text is compared, so "True", "1" (from a JSON number or string) and "yes"
            // give true. "0", "no" and anything else give false.
            var s = Str(n).Trim().ToLowerInvariant();
            return s == "true" || s == "1" || s == "yes";
        }
    }

    /// <summary>العملة من كائن مبلغ سلة {amount, currency} — فارغة لو غير موجودة.</summary>
    private static string CurrencyOf(JsonNode? n) => Str(Prop(n, "currency"));

    /// <summary>رقم من Json كيفما كان النوع (نص/عدد) دون الفشل.</summary>
    private static double JNum(JsonNode? n)
    {
        // Missing means 0, so callers can add and compare without null checks.
        if (n == null) return 0;
        // A string node such as "12.50" makes GetValue<double> throw. The fallback then parses its
        // text to 12.5. Objects and arrays stringify to JSON text, which fails the parse and gives
        // 0.
        try { return n.GetValue<double>(); }
        catch { return double.TryParse(n.ToString(), out var d) ? d : 0; }
    }

    /// <summary>رقم صحيح كيفما جاء من Json (رقم/نص) — يرجع 0 لو غير موجود.</summary>
    private static long JLong(JsonNode? n)
    {
        // A missing id or count reads as 0. Callers use 0 as "no id" and skip such rows.
        if (n == null) return 0;
        // A string "123" falls through to long.TryParse and gives 123. A fractional value such as
        // 12.5 fails both the typed read and the parse, so it gives 0.
        try { return n.GetValue<long>(); }
        catch { return long.TryParse(n.ToString(), out var l) ? l : 0; }
    }

    // ── الأسماء: مسطّحة + شجرية مرتّبة ─────────────────────────────────────────────

    /// <inheritdoc/>
    public async Task<List<CategoryItem>> ListCategoriesAsync(CancellationToken ct = default)
    {
        // Flat list of one page (per_page=100) of top-level categories, each followed by its
        // direct sub_categories. Deeper nesting and later pages are not read here.
        var list = new List<CategoryItem>();
        // null body and null language mean a plain GET with no Accept-Language header.
        using var resp = await SendAsync(HttpMethod.Get, "categories?per_page=100", null, null, ct);
        var root = await ReadJsonAsync(resp, ct);
        if (root?["data"] is JsonArray arr)
            foreach (var n in arr)
            {
                if (n == null) continue;
                var id = n["id"]?.GetValue<long>() ?? 0;
                var name = n["name"]?.GetValue<string>() ?? "";
                // Entries whose id is 0 are dropped, but their sub_categories are still walked.
                if (id != 0) list.Add(new CategoryItem(id, name));
                if (n["sub_categories"] is JsonArray subs)
                    foreach (var s in subs)
                    {
                        var sid = s?["id"]?.GetValue<long>() ?? 0;
                        var sn = s?["name"]?.GetValue<string>() ?? "";
                        // Children are marked with a leading dash prefix so a flat picker can show
                        // one level of indentation.
                        if (sid != 0) list.Add(new CategoryItem(sid, "— " + sn));
                    }
            }
        return list;
    }

    /// <summary>
    /// كل الأقسام مع صورها وحالتها وآبائها — لصفحة الأقسام.
    /// جلب تكراري بالمستوى: القسم الذي يرجع sub_categories جاهزة تؤخذ أبناؤه منها، وباقي الأقسام
    /// تُجلب أبناؤها بـ GET /categories/{id}/children بتوازٍ محدود، ثم تُرتّب النتيجة كشجرة.
    /// </summary>
    public async Task<List<CategoryFull>> ListCategoriesDetailedAsync(CancellationToken ct = default)
    {
        // Filled by ProcessCategoryLevelAsync in visit order: all of level 0 first, then level 1,
        // and so on.
        var ordered = new List<CategoryFull>();
        // Shared across every level, so a category seen both nested and through a children
        // endpoint is kept once, at the shallowest level where it first appeared.
        var seen = new HashSet<long>();
        var top = await FetchCategoryPagesAsync("categories", ct);
        await ProcessCategoryLevelAsync(top, ordered, seen, 0, ct);
        // Breadth-first collection gives level order, not parent-child order, so OrderAsTree
        // rearranges the list before returning it.
        return OrderAsTree(ordered);
    }

    /// <summary>
    /// يرتّب الأقسام المسطّحة بترتيب الشجرة: كل قسم ثم أبناؤه المباشرون مباشرة بعده، وأبناء أبنائهم
    /// أعمق. الأيتام (أب غير موجود) تُلحَق في النهاية.
    /// </summary>
    internal static List<CategoryFull> OrderAsTree(List<CategoryFull> flat)
    {
        // Groups children under their parent id. A null ParentId is keyed as 0, so ParentId null
        // and ParentId 0 end in the same bucket.
        var byParent = new Dictionary<long, List<CategoryFull>>();
        foreach (var c in flat)
        {
            var key = c.ParentId ?? 0;
            if (!byParent.TryGetValue(key, out var list)) byParent[key] = list = new List<CategoryFull>();
            list.Add(c);
        }

        // Emit is a depth-first walk: a category, then each of its children in their original flat
        // order, recursively.
        var ordered = new List<CategoryFull>(flat.Count);
        var emitted = new HashSet<long>();
        void Emit(CategoryFull c)
        {
            // HashSet.Add returns false for an id already written. This ends recursion on a
            // parent-child cycle and keeps a duplicate id from appearing twice.
            if (!emitted.Add(c.Id)) return;     // يحمي من أي حلقة أب-ابن أو تكرار
            ordered.Add(c);
            if (byParent.TryGetValue(c.Id, out var kids))
                foreach (var k in kids) Emit(k);
        }

        // الجذور الفعلية (مستوى 0) أولاً، ثم أي قسم لم يظهر بعد (الأيتام).
        foreach (var c in flat) if (c.Level == 0) Emit(c);
        // Second pass over every item: anything not yet written is an orphan whose parent is
        // absent, and it is added with its own descendants. Example: A(1, level 0), B(2, parent
        // 1), C(3, parent 2), D(4, parent 9) gives A, B, C from the first pass, then D from this
        // one.
        foreach (var c in flat) Emit(c);
        // Holds each input id at most once, so entries with a duplicate id shrink the output.
        return ordered;
    }

    /// <summary>يضيف أقسام المستوى الحالي، ثم يجلب أبناء الأقسام المستقلة (من غير sub_categories) بتوازٍ محدود وينزل مستوى أعمق.</summary>
    private async Task ProcessCategoryLevelAsync(List<JsonNode?> nodes, List<CategoryFull> list, HashSet<long> seen, int level, CancellationToken ct)
    {
        // أمان حدّي: حد عمق مطلق وإيقاف فور عدم وجود عقد — لا دورات مفتوحة.
        if (level > 5 || nodes.Count == 0) return;
        // Children that came embedded in the response; they need no extra request.
        var nestedNext = new List<JsonNode?>();           // أقسام لها sub_categories جاهزة (لا تحتاج طلب جلب)
        // Categories without a sub_categories array; their children must be fetched from the
        // children endpoint.
        var fetchIds = new List<long>();                  // أقسام مستقلة تحتاج جلب أبنائها
        // The recursion stops after level 5, so at most six levels (0 to 5) are collected, and an
        // empty level ends it earlier.
        foreach (var n in nodes)
        {
            if (n is not JsonObject o) continue;
            // Read as long? so a JSON null id becomes 0 instead of throwing. A 0 id or one already
            // in seen skips the node entirely, including its embedded children.
            var id = o["id"]?.GetValue<long?>() ?? 0;
            if (id == 0 || !seen.Add(id)) continue;
            var imgPath = o["image"]?.GetValue<string>();
            // Status defaults to "active" when missing, and a blank image path is stored as null.
            list.Add(new CategoryFull(
                id,
                o["name"]?.GetValue<string>() ?? "",
                o["status"]?.GetValue<string>() ?? "active",
                o["parent_id"]?.GetValue<long?>(),
                level,
                string.IsNullOrWhiteSpace(imgPath) ? null : imgPath));
            // Any sub_categories array, even an empty one, counts as the full child list and
            // suppresses the children request for that category.
            if (o["sub_categories"] is JsonArray subs)
            {
                foreach (var s in subs) if (s != null) nestedNext.Add(s);
            }
            else fetchIds.Add(id);
        }
        if (fetchIds.Count > 0)
        {
            // At most 10 children requests run at once. A new semaphore is made per level and
            // disposed when that level's WhenAll completes.
            using var gate = new SemaphoreSlim(10);       // حد توازٍ لطيف على سلة — لكل مستوى على حدة
            // WhenAll returns results in the order of fetchIds, so fetched children keep the order
            // of their parents.
            var pages = await Task.WhenAll(fetchIds.Select(async id =>
            {
                // The wait sits outside the try, so Release in finally only runs for a slot that
                // was actually taken.
                await gate.WaitAsync(ct);
                // Any failure of one parent's children request, including cancellation, turns into
                // an empty list so the rest of the tree still loads.
                try { return await FetchCategoryPagesAsync($"categories/{id}/children", ct); }
                catch { return new List<JsonNode?>(); }
                finally { gate.Release(); }
            }).ToList());
            // Fetched children are appended after the embedded ones and become the next level
            // together.
            foreach (var child in pages) nestedNext.AddRange(child);
        }
        // Recurses with the combined child list one level deeper. Returns when that list is empty
        // or the depth limit is passed.
        await ProcessCategoryLevelAsync(nestedNext, list, seen, level + 1, ct);
    }

    /// <summary>يجلب كل الصفحات (100/صفحة، بحد أمان) لمسار قائمة الأقسام ويرجع عقد data المجمّعة.</summary>
    private async Task<List<JsonNode?>> FetchCategoryPagesAsync(string path, CancellationToken ct)
    {
        // Collects the "data" items of every page in order. ReadJsonAsync throws on a failed page,
        // which aborts the whole fetch.
        var all = new List<JsonNode?>();
        // Hard cap of 100 pages of 100, at most 10,000 items per path, in case paging never
        // signals its end.
        for (int page = 1; page <= 100; page++)         // سقف أمان: 100 صفحة
        {
            // Appends paging with & when the path already has a query string, otherwise with ?.
            var sep = path.Contains('?') ? "&" : "?";
            using var resp = await SendAsync(HttpMethod.Get, $"{path}{sep}per_page=100&page={page}", null, null, ct);
            var root = await ReadJsonAsync(resp, ct);
            int got = 0;
            if (root?["data"] is JsonArray arr)
                foreach (var n in arr)
                    if (n != null) { all.Add(n); got++; }
            // When the reply states totalPages, that number decides the stop. A missing or
            // non-positive value falls back to the short-page rule below.
            var totalPages = root?["pagination"]?["totalPages"]?.GetValue<int?>() ?? 0;
            // Example without pagination: 230 items arrive as 100, 100 and 30, and the 30-item
            // page stops the loop. An exact multiple of 100 costs one extra request that returns
            // an empty page.
            if (totalPages > 0) { if (page >= totalPages) break; }
            else if (got < 100) break;                   // لا pagination مُعلَنة: الصفحة الأخيرة الناقصة تعني التوقف
        }
        return all;
    }

    /// <summary>جلب قسم واحد بتفاصيله الحالية (الاسم العربي والإنجليزي + الحالة + رقم الأب + الصورة) — لضمان أحدث بيانات.</summary>
    public async Task<CategoryDetail> GetCategoryDetailAsync(long id, CancellationToken ct = default)
    {
        // First request asks for Arabic through Accept-Language. A failure here throws and aborts
        // the method.
        using var resp = await SendAsync(HttpMethod.Get, $"categories/{id}", null, "ar", ct);
        var root = await ReadJsonAsync(resp, ct);
        string nameAr = root?["data"]?["name"]?.GetValue<string>() ?? "";
        string status = root?["data"]?["status"]?.GetValue<string>() ?? "active";
        long? parentId = root?["data"]?["parent_id"]?.GetValue<long?>();
        // A missing image becomes "" rather than null, unlike ProcessCategoryLevelAsync.
        string image = root?["data"]?["image"]?.GetValue<string>() ?? "";
        string nameEn = "";
        try
        {
            // Second request for the same category with "en", used only for the English name.
            using var respEn = await SendAsync(HttpMethod.Get, $"categories/{id}", null, "en", ct);
            var rootEn = await ReadJsonAsync(respEn, ct);
            nameEn = rootEn?["data"]?["name"]?.GetValue<string>() ?? "";
        }
        catch { /* الاسم الإنجليزي اختياري، لا يفشل الجلب لأجله */ }
        // nameEn stays "" when the English request failed or returned no name.
        return new CategoryDetail(nameAr, nameEn, status, parentId, image);
    }

    /// <inheritdoc/>
    public Task UpdateCategoryAsync(long id, CategoryWrite category, CancellationToken ct = default)
        => UpdateCategoryAsync(id, ToJson(category), ct);

    /// <summary>
    /// Sends only the fields present in body, as built by ToJson(CategoryWrite).
    /// </summary>
    private async Task UpdateCategoryAsync(long id, JsonObject body, CancellationToken ct = default)
    {
        using var resp = await SendAsync(HttpMethod.Put, $"categories/{id}", body, null, ct);
        // The reply is read only so a failed status turns into StoreApiException. Its content is
        // discarded.
        await ReadJsonAsync(resp, ct);
    }

    /// <summary>ترجمة حالة المنتج لقيمة سلة.</summary>
    private static string ToSalla(ProductStatus s) => s switch
    {
        ProductStatus.Hidden => "hidden",
        ProductStatus.OutOfStock => "out",
        _ => "sale",
    };

    /// <summary>ترجمة حالة القسم لقيمة سلة.</summary>
    private static string ToSalla(CategoryStatus s) => s switch
    {
        CategoryStatus.Hidden => "hidden",
        _ => "active",
    };

    /// <inheritdoc/>
    public Task<long> CreateCategoryAsync(CategoryWrite category, CancellationToken ct = default)
        => CreateCategoryAsync(ToJson(category), ct);

    /// <summary>
    /// Returns the new id from data.id, or 0 when the reply carries none.
    /// </summary>
    private async Task<long> CreateCategoryAsync(JsonObject body, CancellationToken ct = default)
    {
        // POST is not retried on server errors by SendAsync, so a failed create is sent once.
        using var resp = await SendAsync(HttpMethod.Post, "categories", body, null, ct);
        var root = await ReadJsonAsync(resp, ct);
        return root?["data"]?["id"]?.GetValue<long?>() ?? 0;
    }

    /// <summary>حذف قسم نهائياً من سلة.</summary>
    public async Task DeleteCategoryAsync(long id, CancellationToken ct = default)
    {
        // ReadJsonAsync below is what turns a failed delete into an exception.
        using var resp = await SendAsync(HttpMethod.Delete, $"categories/{id}", null, null, ct);
        await ReadJsonAsync(resp, ct);
    }

    // ── الردود المطلوبة + قائمة التقييمات ──────────────────────────────────────────

    /// <summary>جلب قائمة التقييمات مع الفلاتر (النوع والنجوم والردّ والنشر والكلمة).</summary>
    public async Task<FeedbacksPage> ListFeedbacksAsync(int page = 1, string? type = null,
        IReadOnlyList<int>? stars = null, bool? hasReply = null, bool? published = null,
        string? keyword = null, CancellationToken ct = default)
    {
        // Query built step by step; only filters that were given are added.
        var qs = $"feedbacks?page={page}";
        if (!string.IsNullOrWhiteSpace(type)) qs += "&type=" + Uri.EscapeDataString(type);
        if (!string.IsNullOrWhiteSpace(keyword)) qs += "&keyword=" + Uri.EscapeDataString(keyword);
        // hasReply and published are sent as the literal strings true/false, and only when not
        // null.
        if (hasReply.HasValue) qs += "&reply=" + (hasReply.Value ? "true" : "false");
        if (published.HasValue) qs += "&publish=" + (published.Value ? "true" : "false");
        // One stars[] pair per value, so stars 4 and 5 give &stars[]=4&stars[]=5. The brackets are
        // not escaped.
        if (stars != null) foreach (var s in stars) qs += $"&stars[]={s}";       // سلة تقبل المصفوفة بهذا الشكل

        using var resp = await SendAsync(HttpMethod.Get, qs, null, null, ct);
        var root = await ReadJsonAsync(resp, ct);
        var list = new List<Feedback>();
        if (root?["data"] is JsonArray arr)
            foreach (var n in arr)
                if (n != null) list.Add(MapFeedback(n));
        var pag = root?["pagination"];
        // Current page comes from currentPage, else current, else the page that was requested.
        int cur = pag?["currentPage"]?.GetValue<int?>() ?? pag?["current"]?.GetValue<int?>() ?? page;
        // Missing pagination means one page, with total equal to the items returned.
        int totalPages = pag?["totalPages"]?.GetValue<int?>() ?? 1;
        int total = pag?["total"]?.GetValue<int?>() ?? list.Count;
        return new FeedbacksPage(list, cur, totalPages, total);
    }

    /// <summary>نشر تقييم أو إخفاؤه — يرجع نجاح الطلب.</summary>
    public async Task<bool> SetFeedbackPublishedAsync(EntityId id, bool published, CancellationToken ct = default)
    {
        // The body carries only the flag; other feedback fields are not sent.
        var body = new JsonObject { ["is_published"] = published };
        using var resp = await SendAsync(HttpMethod.Put, $"feedbacks/{id}", body, null, ct);
        // The status code is returned without reading the body, so a rejected update gives false
        // instead of throwing. Network failures from SendAsync still throw.
        return resp.IsSuccessStatusCode;
    }

    /// <summary>مسارات إنشاء الردّ التي تُجرَّب بالترتيب.</summary>
    private static readonly string[] ReplyCreatePaths = { "feedbacks/{id}/reply", "feedbacks/{id}/replies", "feedbacks/reply" };

    /// <summary>تعليق على تقييم — من هنا تظهر الرسالة لصاحبها في حسابه في المتجر.</summary>
    public async Task<ReplyResult> ReplyToFeedbackAsync(EntityId feedbackId, string content,
        EntityId existingReplyId = default, CancellationToken ct = default)
    {
        // A null reply is treated as empty, and surrounding whitespace is removed before both the
        // emptiness check and sending.
        content = (content ?? "").Trim();
        // Blank content is rejected before any request is made.
        if (content.Length == 0) return new ReplyResult(false, "الردّ فاضي.");

        // تعديل ردّ قائم.
        if (!existingReplyId.IsEmpty)
        {
            // Edit path: the reply is first updated by its own id.
            var (okE, msgE) = await TryReplyAsync(HttpMethod.Put, $"feedbacks/reply/{existingReplyId}", new JsonObject { ["content"] = content }, ct);
            if (okE) return new ReplyResult(true, "اتحفظ الردّ ✓");
            // If that fails, the same content is put on the feedback's reply endpoint instead.
            var (okF, msgF) = await TryReplyAsync(HttpMethod.Put, $"feedbacks/{feedbackId}/reply", new JsonObject { ["content"] = content }, ct);
            // On total failure the second attempt's message is preferred, with the first one's as
            // fallback.
            return new ReplyResult(okF, okF ? "اتحفظ الردّ ✓" : msgF.Length > 0 ? msgF : msgE);
        }

        // إنشاء ردّ جديد — نجرّب عدة صيغ: أول صيغة تنجح تُثبَّت.
        var candidates = _replyCreatePath != null ? (IReadOnlyList<string>)new[] { _replyCreatePath } : ReplyCreatePaths;
        // Keeps the last non-empty error so the final result explains the most recent rejection.
        string lastMsg = "";
        foreach (var p in candidates)
        {
            // Templates holding {id} get the feedback id placed in the path.
            var path = p.Replace("{id}", feedbackId.ToString());
            var body = new JsonObject { ["content"] = content };
            // The template without {id} identifies the feedback through feedback_id in the body
            // instead.
            if (!p.Contains("{id}")) body["feedback_id"] = feedbackId.AsLong;
            var (ok, msg) = await TryReplyAsync(HttpMethod.Post, path, body, ct);
            // Caches the template p, not the filled path, so the next call can put in a different
            // feedback id.
            if (ok) { _replyCreatePath = p; return new ReplyResult(true, "اتحفظ الردّ ✓"); }
            if (msg.Length > 0) lastMsg = msg;
        }
        return new ReplyResult(false, lastMsg.Length > 0 ? lastMsg : "تعذّر إرسال الردّ، راجع صلاحية «التقييمات» في التطبيق.");
    }

    /// <summary>
    /// Turns any failure into (false, message) so callers can move to the next candidate path.
    /// Success requires a 2xx reply, since ReadJsonAsync throws otherwise.
    /// </summary>
    private async Task<(bool ok, string message)> TryReplyAsync(HttpMethod method, string path, JsonObject body, CancellationToken ct)
    {
        try
        {
            using var resp = await SendAsync(method, path, body, null, ct);
            await ReadJsonAsync(resp, ct);
            return (true, "");
        }
        catch (StoreApiException ex) { return (false, ex.Message); }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>
    /// Maps one feedback node. Missing fields become "", 0 or false, so one incomplete entry does
    /// not fail the whole page.
    /// </summary>
    private static Feedback MapFeedback(JsonNode n)
    {
        var cust = n["customer"];
        var custName = cust?["name"]?.GetValue<string>() ?? "";
        // When customer.name is blank, the name is built from first and last name or full_name
        // through JoinName. If that is also blank, a generic placeholder is used.
        if (string.IsNullOrWhiteSpace(custName)) custName = JoinName(cust);
        // created_at may be an object holding "date" or a plain string; the object form is read
        // first.
        var createdRaw = (n["created_at"] as JsonObject)?["date"]?.GetValue<string>() ?? n["created_at"]?.GetValue<string>() ?? "";
        // Timestamps are cut to their first 16 characters, so "yyyy-MM-dd HH:mm:ss" becomes
        // "yyyy-MM-dd HH:mm". Shorter text is kept whole.
        return new Feedback
        {
            Id = (EntityId)JLong(n["id"]),
            Type = n["type"]?.GetValue<string>() ?? "",
            Rating = (int)JNum(n["rating"]),
            Content = (n["content"]?.GetValue<string>() ?? "").Trim(),
            IsPublished = n["is_published"]?.GetValue<bool?>() ?? false,
            CustomerName = string.IsNullOrWhiteSpace(custName) ? "عميل" : custName,
            ProductId = (EntityId)JLong(n["product"]?["id"]),
            ProductName = n["product"]?["name"]?.GetValue<string>() ?? "",
            ReplyContent = (n["reply"]?["content"]?.GetValue<string>() ?? "").Trim(),
            ReplyId = (EntityId)JLong(n["reply"]?["id"]),
            CreatedAtText = createdRaw.Length >= 16 ? createdRaw[..16] : createdRaw,
        };
    }

    // ── السلة المتروكة ─────────────────────────────────────────────────────────────

    /// <summary>جلب السلال المتروكة (carts/abandoned) مع الترحيل — لقسم «متابعة السلة».</summary>
    public async Task<AbandonedCartsPage> ListAbandonedCartsAsync(int page = 1, int perPage = 25, string? keyword = null, CancellationToken ct = default)
    {
        // page and perPage are passed through unchecked, and the keyword is URL-escaped.
        var qs = $"carts/abandoned?page={page}&per_page={perPage}";
        if (!string.IsNullOrWhiteSpace(keyword)) qs += "&keyword=" + Uri.EscapeDataString(keyword);
        using var resp = await SendAsync(HttpMethod.Get, qs, null, null, ct);
        var root = await ReadJsonAsync(resp, ct);
        var list = new List<AbandonedCart>();
        if (root?["data"] is JsonArray arr)
            foreach (var n in arr)
                if (n != null) list.Add(MapAbandonedCart(n));
        var pag = root?["pagination"];
        int cur = pag?["currentPage"]?.GetValue<int?>() ?? pag?["current"]?.GetValue<int?>() ?? page;
        int totalPages = pag?["totalPages"]?.GetValue<int?>() ?? 1;
        int total = pag?["total"]?.GetValue<int?>() ?? list.Count;
        return new AbandonedCartsPage(list, cur, totalPages, total);
    }

    /// <summary>
    /// Maps one abandoned cart, with amounts read through Money so both nested and flat amount
    /// shapes work.
    /// </summary>
    private static AbandonedCart MapAbandonedCart(JsonNode n)
    {
        var cust = n["customer"];
        var custName = cust?["name"]?.GetValue<string>() ?? "";
        // Same name fallback as feedbacks, but the placeholder used when everything is blank is a
        // visitor label.
        if (string.IsNullOrWhiteSpace(custName)) custName = JoinName(cust);
        int itemsCount = 0;
        if (n["items"] is JsonArray items)
            foreach (var item in items)
                itemsCount += (int)Math.Max(1, JNum(item?["quantity"]));
        var createdRaw = (n["created_at"] as JsonObject)?["date"]?.GetValue<string>() ?? n["created_at"]?.GetValue<string>() ?? "";
        return new AbandonedCart
        {
            Id = JLong(n["id"]),
            CustomerId = JLong(cust?["id"]),
            CustomerName = string.IsNullOrWhiteSpace(custName) ? "زائر" : custName,
            Mobile = cust?["mobile"]?.GetValue<string>() ?? "",
            Email = cust?["email"]?.GetValue<string>() ?? "",
            City = cust?["city"]?.GetValue<string>() ?? "",
            Total = Money(Prop(n, "total")),
            Currency = CurrencyOf(Prop(n, "total")),
            Discount = Money(Prop(n, "total_discount")),
            ItemsCount = itemsCount,
            AgeMinutes = (int)JNum(n["age_in_minutes"]),
            CheckoutUrl = n["checkout_url"]?.GetValue<string>() ?? "",
            CouponCode = n["coupon"]?["code"]?.GetValue<string>() ?? "",
            CreatedAtText = createdRaw.Length >= 16 ? createdRaw[..16] : createdRaw,
        };
    }

    // ── العمليات المالية والشحنات ──────────────────────────────────────────────────

    /// <summary>مسارات العمليات المالية التي تُجرَّب بالترتيب.</summary>
    private static readonly string[] TransactionPaths = { "transactions", "transaction", "payment/transaction" };

    /// <summary>قائمة العمليات المالية — يجرّب المسارات المعروفة ويثبت أول مسار يرجع بيانات.</summary>
    public async Task<TransactionsPage> ListTransactionsAsync(int page = 1, int perPage = 50, string? status = null, string? fromDate = null, string? toDate = null, CancellationToken ct = default)
    {
        // Builds the query for one candidate base path, with the same filters on each. The dates
        // are appended without escaping.
        string Query(string basePath)
        {
            var qs = $"{basePath}?page={page}&per_page={perPage}";
            if (!string.IsNullOrWhiteSpace(status)) qs += "&status=" + Uri.EscapeDataString(status);
            if (!string.IsNullOrWhiteSpace(fromDate)) qs += "&from_date=" + fromDate;
            if (!string.IsNullOrWhiteSpace(toDate)) qs += "&to_date=" + toDate;
            return qs;
        }

        // Before the first success all three paths are tried. After one returns a data array, only
        // that one is used.
        var paths = _transactionsPath != null ? new[] { _transactionsPath } : TransactionPaths;
        // Remembers the last thrown exception, so a real error can be rethrown after every path
        // has been tried.
        Exception? last = null;
        foreach (var basePath in paths)
        {
            try
            {
                using var resp = await SendAsync(HttpMethod.Get, Query(basePath), null, null, ct);
                // A failed status moves on to the next path without recording an error.
                if (!resp.IsSuccessStatusCode) continue;
                var root = await ReadJsonAsync(resp, ct);
                // A success without a data array also counts as the wrong path.
                if (root?["data"] is not JsonArray arr) continue;
                // The cache is set only here, after a data array was seen.
                _transactionsPath = basePath;
                var list = new List<PaymentTransaction>();
                foreach (var n in arr)
                    if (n != null) list.Add(MapTransaction(n));
                var pag = root["pagination"];
                int cur = pag?["currentPage"]?.GetValue<int?>() ?? pag?["current"]?.GetValue<int?>() ?? page;
                int totalPages = pag?["totalPages"]?.GetValue<int?>() ?? 1;
                int total = pag?["total"]?.GetValue<int?>() ?? list.Count;
                return new TransactionsPage(list, cur, totalPages, total);
            }
            catch (Exception ex) { last = ex; }
        }
        // If any path threw, its exception is what the caller sees.
        if (last != null) throw last;
        // Reached only when every path answered with a failed status or no data array and nothing
        // threw.
        throw new InvalidOperationException("تعذّر الوصول لقائمة العمليات المالية، راجع صلاحية «العمليات المالية» في التطبيق.");
    }

    /// <summary>
    /// Maps one payment transaction. Order and reference ids come from the references object.
    /// </summary>
    private static PaymentTransaction MapTransaction(JsonNode n)
    {
        var createdRaw = (n["created_at"] as JsonObject)?["date"]?.GetValue<string>() ?? n["created_at"]?.GetValue<string>() ?? "";
        var cust = n["customer"];
        // The customer name is only first and last name, with blanks dropped. There is no
        // full_name fallback here, so an empty result stays "".
        var custName = string.Join(" ", new[] { cust?["first_name"]?.GetValue<string>(), cust?["last_name"]?.GetValue<string>() }
            .Where(s => !string.IsNullOrWhiteSpace(s))).Trim();
        return new PaymentTransaction
        {
            Id = JLong(n["id"]),
            OrderId = JLong(n["references"]?["order_id"]),
            ReferenceId = JLong(n["references"]?["reference_id"]),
            Amount = JNum(n["total"]?["amount"]),
            Currency = n["total"]?["currency"]?.GetValue<string>() ?? "",
            StatusSlug = n["status"]?["slug"]?.GetValue<string>() ?? "",
            StatusName = n["status"]?["name"]?.GetValue<string>() ?? "",
            PaymentMethod = n["payment_method"]?["name"]?.GetValue<string>() ?? "",
            PaymentSlug = n["payment_method"]?["slug"]?.GetValue<string>() ?? "",
            CardBrand = n["card"]?["brand"]?.GetValue<string>() ?? "",
            CustomerName = custName,
            CreatedAtText = createdRaw.Length >= 16 ? createdRaw[..16] : createdRaw,
        };
    }

    /// <summary>قائمة الشحنات مع الفلاتر (الحالة والنوع ورقم الطلب).</summary>
    public async Task<ShipmentsPage> ListShipmentsAsync(int page = 1, int perPage = 25, string? status = null, string? type = null, long? orderId = null, CancellationToken ct = default)
    {
        // Filters are added only when given. The type filter is sent as shipment_type.
        var qs = $"shipments?page={page}&per_page={perPage}";
        if (!string.IsNullOrWhiteSpace(status)) qs += "&status=" + Uri.EscapeDataString(status);
        if (!string.IsNullOrWhiteSpace(type)) qs += "&shipment_type=" + Uri.EscapeDataString(type);
        // Only positive order ids filter the list; null, 0 and negatives are ignored.
        if (orderId is > 0) qs += $"&order_id={orderId}";
        using var resp = await SendAsync(HttpMethod.Get, qs, null, null, ct);
        var root = await ReadJsonAsync(resp, ct);
        var list = new List<Shipment>();
        if (root?["data"] is JsonArray arr)
            foreach (var n in arr)
                if (n != null) list.Add(MapShipment(n));
        var pag = root?["pagination"];
        int cur = pag?["currentPage"]?.GetValue<int?>() ?? pag?["current"]?.GetValue<int?>() ?? page;
        int totalPages = pag?["totalPages"]?.GetValue<int?>() ?? 1;
        int total = pag?["total"]?.GetValue<int?>() ?? list.Count;
        return new ShipmentsPage(list, cur, totalPages, total);
    }

    /// <summary>
    /// Maps one shipment. Cost is total.amount read directly, not through Money.
    /// </summary>
    private static Shipment MapShipment(JsonNode n)
    {
        // Only the number of packages is kept; package contents are not mapped.
        var packages = (n["packages"] as JsonArray)?.Count ?? 0;
        var idNode = n["id"];
        // A string id is kept as text, a numeric id is converted to text, and a missing id becomes
        // "0".
        var id = idNode is JsonValue idValue && idValue.TryGetValue<string>(out var idText) ? idText : JLong(idNode).ToString();
        return new Shipment
        {
            Id = id,
            ShippingNumber = n["shipping_number"]?.GetValue<string>() ?? "",
            TrackingNumber = n["tracking_number"]?.GetValue<string>() ?? "",
            TrackingUrl = n["tracking_link"]?.GetValue<string>() ?? n["tracking_url"]?.GetValue<string>() ?? "",
            Status = n["status"]?.GetValue<string>() ?? "",
            StatusText = n["translated_status"]?.GetValue<string>() ?? "",
            CourierName = n["courier_name"]?.GetValue<string>() ?? "",
            Type = n["type"]?.GetValue<string>() ?? "",
            PaymentMethod = n["payment_method"]?.GetValue<string>() ?? "",
            IsInternational = n["is_international"]?.GetValue<bool?>() ?? false,
            Cost = JNum(n["total"]?["amount"]),
            Currency = n["total"]?["currency"]?.GetValue<string>() ?? "",
            ShipFrom = FormatPlace(n["ship_from"]),
            ShipTo = FormatPlace(n["ship_to"]),
            PackagesCount = packages,
        };
    }

    /// <summary>«المدينة، الدولة» من عنوان شحنة — كل جزء نص أو كائن فيه name.</summary>
    internal static string FormatPlace(JsonNode? place)
    {
        // A missing address gives "" so callers can show it without checks.
        if (place == null) return "";
        var parts = new List<string>();
        // City comes before country. Each one may be plain text or an object holding name.
        foreach (var key in new[] { "city", "country" })
        {
            // {city:{name:"X"}, country:"Y"} gives "X" and then "Y".
            var value = place[key] is JsonObject named ? named["name"]?.GetValue<string>() : place[key]?.GetValue<string>();
            if (!string.IsNullOrWhiteSpace(value)) parts.Add(value);
        }
        // Joined with the Arabic comma, so the example above becomes "X، Y", and a lone city stays
        // "X".
        return string.Join("، ", parts);
    }

    // ── الطلبات ────────────────────────────────────────────────────────────────────

    internal static OrderAmounts? ReadAmounts(JsonNode? d)
    {
        // Orders without an amounts object give null rather than a record of zeros.
        var a = d?["amounts"];
        if (a == null) return null;
        // Each amount goes through Money, so nested and flat shapes both work and a missing field
        // is 0.
        double Amt(string key) => Money(Prop(a, key));
        // Currency comes from total, else from sub_total.
        var cur = CurrencyOf(Prop(a, "total"));
        if (cur.Length == 0) cur = CurrencyOf(Prop(a, "sub_total"));
        double sub = Amt("sub_total"), ship = Amt("shipping_cost"), disc = Amt("discounts"),
               cod = Amt("cash_on_delivery"), total = Amt("total");

        // الضريبة ونسبتها من amounts.tax إن وُجدتا.
        double tax = Money(Prop(a, "tax"));
        // Reads tax.percent. Since Prop only looks inside objects, a plain numeric tax gives 0
        // here.
        var taxPercent = JNum(Prop(Prop(a, "tax"), "percent"));

        // الإجمالي المتوقع بلا ضريبة = المجموع الفرعي + الشحن + رسوم الدفع عند الاستلام − الخصومات.
        var expectedTotal = sub + ship + cod - disc;

        // لو لم تُذكر قيمة الضريبة نستنتجها من الفرق بين الإجمالي والمتوقع.
        if (tax <= 0.0001)
        {
            // Tax inference: sub 100, shipping 20, COD 0, discounts 10 give expected 110. With
            // total 126.5 and no tax given, tax becomes 16.5.
            var computedTax = total - expectedTotal;
            // Only a positive gap counts as tax, and it is rounded to 2 decimals. A total at or
            // below the expected sum leaves tax at 0.
            if (computedTax > 0.0001) tax = Math.Round(computedTax, 2);
        }

        // True only when a tax exists and the total still equals the tax-free sum, meaning the tax
        // sits within those amounts. Example: tax 15, sub 115, total 115 gives true. In the
        // inferred case above, the 16.5 gap makes it false.
        bool totalIncludesTax = tax > 0.0001 && Math.Abs(total - expectedTotal) < 0.01;

        if (taxPercent <= 0.0001 && tax > 0.0001)
        {
            // Base for the percentage: the total minus the tax when the tax is inside it,
            // otherwise the expected sum. Inferred example: 16.5 / 110 × 100 = 15. Included
            // example: 15 / (115 − 15) × 100 = 15.
            var beforeTax = totalIncludesTax ? total - tax : expectedTotal;
            if (beforeTax > 0.0001) taxPercent = Math.Round(tax / beforeTax * 100.0, 2);
        }

        // An explicit tax.percent from the reply is kept and never recomputed.
        return new OrderAmounts(sub, disc, ship, tax, taxPercent, total, cur, totalIncludesTax);
    }

    /// <inheritdoc/>
    public async Task<OrdersPage> ListOrdersAsync(int page = 1, int perPage = 25, long? statusId = null, string? keyword = null, CancellationToken ct = default)
    {
        // Same page and filter pattern as the other lists. The status filter is passed as the
        // status id.
        var qs = $"orders?page={page}&per_page={perPage}";
        if (statusId != null) qs += $"&status={statusId.Value}";
        if (!string.IsNullOrWhiteSpace(keyword)) qs += "&keyword=" + Uri.EscapeDataString(keyword);
        using var resp = await SendAsync(HttpMethod.Get, qs, null, null, ct);
        var root = await ReadJsonAsync(resp, ct);
        var list = new List<OrderListItem>();
        if (root?["data"] is JsonArray arr)
            foreach (var n in arr)
                if (n != null) list.Add(MapOrder(n));
        var pag = root?["pagination"];
        int cur = pag?["currentPage"]?.GetValue<int?>() ?? pag?["current"]?.GetValue<int?>() ?? page;
        int totalPages = pag?["totalPages"]?.GetValue<int?>() ?? 1;
        int total = pag?["total"]?.GetValue<int?>() ?? list.Count;
        return new OrdersPage(list, cur, totalPages, total);
    }

    /// <summary>جلب طلب واحد برقمه أو null لو تعذّر — لتحديث صف في قائمة الطلبات بعد تعديل تفاصيله.</summary>
    public async Task<OrderListItem?> TryGetOrderListItemAsync(long id, CancellationToken ct = default)
    {
        // Any failure, including cancellation or a missing data object, gives null so the caller
        // keeps its old row.
        try
        {
            using var resp = await SendAsync(HttpMethod.Get, $"orders/{id}", null, null, ct);
            var d = (await ReadJsonAsync(resp, ct))?["data"];
            return d == null ? null : MapOrder(d);
        }
        catch { return null; }
    }

    /// <summary>
    /// Builds a list row. Total comes from a top-level total, else from amounts.total.
    /// </summary>
    private static OrderListItem MapOrder(JsonNode n)
    {
        var st = n["status"];
        var total = n["total"] ?? n["amounts"]?["total"];
        var c = n["customer"];
        // Only the nested date.date string is read; a missing one gives an empty DateText.
        var rawDate = n["date"]?["date"]?.GetValue<string>() ?? "";
        return new OrderListItem
        {
            Id = JLong(n["id"]),
            ReferenceId = JLong(n["reference_id"]),
            StatusId = JLong(st?["id"]),
            StatusName = st?["name"]?.GetValue<string>() ?? "",
            StatusSlug = st?["slug"]?.GetValue<string>() ?? "",
            TotalAmount = JNum(total?["amount"]),
            Currency = total?["currency"]?.GetValue<string>() ?? "",
            CustomerName = JoinName(c),
            Mobile = JoinMobile(c),
            DateText = rawDate.Length >= 16 ? rawDate[..16] : rawDate,
            PaymentMethod = n["payment_method"]?.GetValue<string>() ?? "",
            ItemsCount = (n["items"] as JsonArray)?.Count ?? 0,
        };
    }

    /// <summary>
    /// Prefers first plus last name, then full_name, then "".
    /// </summary>
    private static string JoinName(JsonNode? customer)
    {
        // Trim removes the joining space. A missing last name gives just the first name, and both
        // missing give "", which sends the lookup to full_name.
        var fullName = ($"{customer?["first_name"]?.GetValue<string>()} {customer?["last_name"]?.GetValue<string>()}").Trim();
        if (!string.IsNullOrWhiteSpace(fullName)) return fullName;
        return (customer?["full_name"]?.GetValue<string>() ?? "").Trim();
    }

    private static string JoinMobile(JsonNode? customer)
    {
        // Read with ToString, so a mobile stored as a JSON number is also accepted.
        var mobile = customer?["mobile"]?.ToString() ?? "";
        if (string.IsNullOrWhiteSpace(mobile)) return "";
        // The dial code is trimmed and stripped of its leading + so it can be compared with the
        // start of the number.
        var code = (customer?["mobile_code"]?.ToString() ?? "").Trim().TrimStart('+');
        // The code is prefixed only when the number has neither a + nor the code at its start.
        // Code "+12" with mobile "3456" gives "+12 3456", while "123456" stays unchanged.
        if (!string.IsNullOrWhiteSpace(code) && !mobile.StartsWith('+') && !mobile.StartsWith(code))
            mobile = "+" + code + " " + mobile;
        return mobile;
    }

    /// <inheritdoc/>
    public async Task<List<OrderStatus>> ListOrderStatusesAsync(CancellationToken ct = default)
    {
        var list = new List<OrderStatus>();
        // A failed request yields an empty list instead of an exception.
        try
        {
            using var resp = await SendAsync(HttpMethod.Get, "orders/statuses", null, null, ct);
            var root = await ReadJsonAsync(resp, ct);
            if (root?["data"] is JsonArray arr)
                foreach (var n in arr)
                    if (n != null)
                    {
                        var id = JLong(n["id"]);
                        // Statuses with id 0 are skipped.
                        if (id != 0) list.Add(new OrderStatus(id, n["name"]?.GetValue<string>() ?? "", n["slug"]?.GetValue<string>() ?? ""));
                    }
        }
        catch { }
        return list;
    }

    /// <inheritdoc/>
    public async Task UpdateOrderStatusAsync(long orderId, long statusId, string? note = null, CancellationToken ct = default)
    {
        // The note is sent only when it has non-blank text.
        var body = new JsonObject { ["status_id"] = statusId };
        if (!string.IsNullOrWhiteSpace(note)) body["note"] = note;
        // POST, so SendAsync does not repeat it on server errors; a network failure is thrown at
        // once.
        using var resp = await SendAsync(HttpMethod.Post, $"orders/{orderId}/status", body, null, ct);
        await ReadJsonAsync(resp, ct);
    }

    /// <summary>تفاصيل طلب كاملة: العميل والعنوان والمبالغ والأصناف — مع محاولة جلب الأصناف من مسارات بديلة إن لم تأتِ مع الطلب.</summary>
    public async Task<OrderDetail> GetOrderDetailAsync(long orderId, CancellationToken ct = default)
    {
        // Any failure of the main order request propagates. Only the item lookup further down is
        // best effort.
        using var resp = await SendAsync(HttpMethod.Get, $"orders/{orderId}", null, null, ct);
        // A reply without data is turned into an explicit exception instead of a half-empty
        // detail.
        var data = (await ReadJsonAsync(resp, ct))?["data"] ?? throw new InvalidOperationException("استجابة غير متوقّعة من سلة.");
        var customer = data["customer"];
        var amounts = data["amounts"];
        var rawDate = data["date"]?["date"]?.GetValue<string>() ?? "";
        // Currency comes from amounts.total, with the top-level total as a second source below.
        var currency = CurrencyOf(Prop(amounts, "total"));
        var detail = new OrderDetail
        {
            Id = orderId,
            ReferenceId = JLong(data["reference_id"]),
            DateText = rawDate.Length >= 16 ? rawDate[..16] : rawDate,
            StatusName = data["status"]?["name"]?.GetValue<string>() ?? "",
            PaymentMethod = data["payment_method"]?.GetValue<string>() ?? "",
            CustomerName = JoinName(customer),
            Mobile = JoinMobile(customer),
            Currency = currency.Length > 0 ? currency : CurrencyOf(Prop(data, "total")),
            SubTotal = Money(Prop(amounts, "sub_total")),
            Shipping = Money(Prop(amounts, "shipping_cost")),
            Total = amounts != null ? Money(Prop(amounts, "total")) : Money(Prop(data, "total")),
            ReceiptImage = data["receipt_image"]?.GetValue<string>() ?? "",
        };

        var shipping = Prop(data, "shipping");
        // The address source is shipping.ship_to, else shipping.address, else a top-level ship_to.
        var shipTo = Prop(shipping, "ship_to") ?? Prop(shipping, "address") ?? Prop(data, "ship_to");
        if (shipTo != null)
        {
            var parts = new List<string>();
            // Address parts are joined in this fixed order from country down to details, skipping
            // blanks, with the Arabic comma.
            foreach (var key in new[] { "country", "city", "district", "address_line", "street", "block", "postal_code", "details" })
            {
                var part = shipTo[key]?.GetValue<string>();
                if (!string.IsNullOrWhiteSpace(part)) parts.Add(part);
            }
            detail.Address = string.Join("، ", parts);
        }

        // Items may come as a plain array or wrapped as items.data.
        if (data["items"] is JsonArray items) AddOrderItems(detail, items);
        else if (data["items"]?["data"] is JsonArray nestedItems) AddOrderItems(detail, nestedItems);

        // Only when the order carried no items are the two item endpoints tried in turn. The first
        // one returning a non-empty list wins.
        if (detail.Items.Count == 0)
        {
            var attempts = new List<string>();
            foreach (var path in new[] { $"orders/items?order_id={orderId}", $"orders/{orderId}/items" })
            {
                try
                {
                    using var itemsResp = await SendAsync(HttpMethod.Get, path, null, null, ct);
                    var root = await ReadJsonAsync(itemsResp, ct);
                    // The item list may sit in data directly or under data.items.
                    var arr = root?["data"] as JsonArray ?? root?["data"]?["items"] as JsonArray;
                    if (arr != null && arr.Count > 0)
                    {
                        AddOrderItems(detail, arr);
                        break;
                    }
                    // Empty and failed attempts are both recorded so the log shows why each path
                    // gave nothing.
                    attempts.Add(path + ": رد بلا عناصر");
                }
                catch (Exception ex) { attempts.Add(path + ": " + ex.Message); }
            }
            // The attempt log is written only when the fallback ran and still found nothing.
            if (detail.Items.Count == 0 && attempts.Count > 0)
                Logger.Log($"عناصر الطلب {orderId}: {string.Join(" · ", attempts)}");
        }
        // Logged whenever the order ends without items, including the total to help compare
        // against the reply shape.
        if (detail.Items.Count == 0)
            Logger.Log($"تعذّر جلب عناصر الطلب {orderId}، راجِع شكل استجابة سلة (الإجمالي={detail.Total}).");
        return detail;
    }

    /// <summary>
    /// Appends one OrderLine per non-null item. Missing fields become "" or 0 instead of skipping
    /// the line.
    /// </summary>
    private static void AddOrderItems(OrderDetail detail, JsonArray arr)
    {
        foreach (var item in arr)
        {
            if (item == null) continue;
            // The name comes from name, then product_name, then product.name.
            var name = item["name"]?.GetValue<string>()
                ?? item["product_name"]?.GetValue<string>() ?? item["product"]?["name"]?.GetValue<string>() ?? "";
            // The first present price source wins: pre-tax price, original price, product price,
            // item price amount, item price, and finally the line total amount.
            var priceNode = item["amounts"]?["price_without_tax"]?["amount"]
                ?? item["amounts"]?["original_price"]?["amount"]
                ?? item["product"]?["price"]?["amount"]
                ?? item["price"]?["amount"]
                ?? item["price"]
                ?? item["amounts"]?["total"]?["amount"];
            detail.Items.Add(new OrderLine { Name = name, Quantity = JNum(item["quantity"]), Price = JNum(priceNode) });
        }
    }

    /// <summary>
    /// يجلب الطلبات للتقارير صفحة صفحة (50/صفحة) من الأحدث حتى يصل لطلب أقدم من <paramref name="from"/>
    /// أو يبلغ حد الصفحات. النتيجة تُعلِم إن توقّف الجلب بسبب الحد قبل اكتمال الفترة.
    /// </summary>
    public async Task<OrdersReportFetch> FetchOrdersForReportAsync(DateTime from, int maxPages, IProgress<string>? progress, CancellationToken ct)
    {
        // Collects report rows from newest pages backward. The stop rule assumes the endpoint
        // returns newest orders first.
        var rows = new List<OrderReportRow>();
        int page = 1;
        int totalPages = 1;
        // Set once an order older than from is seen. It ends paging after the current page and
        // rules out the truncated flag.
        bool reachedOlder = false;
        do
        {
            // Checked between pages, so cancellation also stops a long run between requests.
            ct.ThrowIfCancellationRequested();
            using (var resp = await SendAsync(HttpMethod.Get, $"orders?page={page}&per_page=50", null, null, ct))
            {
                var root = await ReadJsonAsync(resp, ct);
                // Re-read from every page, so a total that changes while paging is followed. A
                // missing value means one page.
                totalPages = root?["pagination"]?["totalPages"]?.GetValue<int?>() ?? 1;
                // An empty or missing data array ends the loop even if totalPages says more exist.
                if (root?["data"] is not JsonArray arr || arr.Count == 0) break;
                foreach (var order in arr)
                {
                    if (order == null) continue;
                    // An unparseable date becomes DateTime.MinValue, which counts as older than
                    // from: it is skipped and stops paging after this page.
                    var date = DateTime.TryParse(Str(Prop(Prop(order, "date"), "date")), out var parsed) ? parsed : DateTime.MinValue;
                    // The rest of the page is still scanned, so newer orders after an older one on
                    // the same page are kept.
                    if (date < from) { reachedOlder = true; continue; }

                    var items = new List<(string, double)>();
                    if (Prop(order, "items") is JsonArray orderItems)
                        foreach (var item in orderItems)
                            if (item != null) items.Add((Str(Prop(item, "name")), JNum(Prop(item, "quantity"))));

                    var customer = Prop(order, "customer");
                    var city = Str(Prop(customer, "city"));
                    var customerName = (Str(Prop(customer, "first_name")) + " " + Str(Prop(customer, "last_name"))).Trim();
                    // The customer label falls back from first and last name to mobile, and then
                    // to a dash.
                    if (customerName.Length == 0) customerName = Str(Prop(customer, "mobile"));
                    if (customerName.Length == 0) customerName = "—";
                    var customerId = JLong(Prop(customer, "id"));

                    // The branch name is taken from branch, else pickup_branch, else
                    // shipping.pickup.branch.
                    var branch = Str(Prop(Prop(order, "branch"), "name"));
                    if (branch.Length == 0) branch = Str(Prop(Prop(order, "pickup_branch"), "name"));
                    if (branch.Length == 0) branch = Str(Prop(Prop(Prop(Prop(order, "shipping"), "pickup"), "branch"), "name"));

                    var status = Prop(order, "status");
                    var total = Prop(order, "total");
                    // Total and currency both come from the top-level total. The customer id is
                    // passed as text, or "" when it is 0.
                    rows.Add(new OrderReportRow(Money(total), CurrencyOf(total), Str(Prop(status, "name")), date, items,
                        Str(Prop(order, "payment_method")), city, customerName, branch,
                        customerId > 0 ? customerId.ToString() : "", Str(Prop(status, "slug")), ""));
                }
                // Reports the running row count once per page.
                progress?.Report($"تحليل الطلبات... {rows.Count}");
                if (reachedOlder) break;
                page++;
            }
        } while (page <= totalPages && page <= maxPages);

        // True only when the page cap stopped the run while pages remained and no older order was
        // reached. maxPages 3 with totalPages 10 ends with page 4, so truncated is true; with
        // totalPages 3 it is false.
        bool truncated = !reachedOlder && page > maxPages && page <= totalPages;
        return new OrdersReportFetch(rows, truncated);
    }

    // ── نقطة البيع ─────────────────────────────────────────────────────────────────

    /// <summary>فروع المتجر (أول 50) — قائمة فارغة عند التعذّر.</summary>
    public async Task<List<BranchInfo>> ListBranchesAsync(CancellationToken ct = default)
    {
        // Only the first 50 branches are read, and a failure gives an empty list.
        var list = new List<BranchInfo>();
        try
        {
            using var resp = await SendAsync(HttpMethod.Get, "branches?per_page=50", null, null, ct);
            var root = await ReadJsonAsync(resp, ct);
            if (root?["data"] is JsonArray arr)
                foreach (var n in arr)
                {
                    if (n == null) continue;
                    var id = JLong(n["id"]); if (id == 0) continue;
                    // is_default must be a JSON boolean or null here; null counts as false.
                    list.Add(new BranchInfo((EntityId)id, n["name"]?.GetValue<string>() ?? "", n["is_default"]?.GetValue<bool?>() ?? false));
                }
        }
        catch { }
        return list;
    }

    /// <summary>كوبونات الخصم الفعّالة (أول 50) — قائمة فارغة عند التعذّر.</summary>
    public async Task<List<CouponInfo>> ListCouponsAsync(CancellationToken ct = default)
    {
        var list = new List<CouponInfo>();
        try
        {
            using var resp = await SendAsync(HttpMethod.Get, "coupons?per_page=50", null, null, ct);
            var root = await ReadJsonAsync(resp, ct);
            if (root?["data"] is JsonArray arr)
                foreach (var n in arr)
                {
                    if (n == null) continue;
                    // Coupons need both a non-zero id and a non-blank code.
                    var id = JLong(n["id"]); var code = n["code"]?.GetValue<string>() ?? ""; if (id == 0 || string.IsNullOrWhiteSpace(code)) continue;
                    var status = n["status"]?.GetValue<string>() ?? "";
                    // Only status "active" passes, compared without case; a missing status drops
                    // the coupon.
                    if (!string.Equals(status, "active", StringComparison.OrdinalIgnoreCase)) continue;   // الفعّالة فقط

                    // حدود المبلغ: الأقصى غير الموجب يعني بلا حد.
                    var minAmt = NullableAmount(n["minimum_amount"]);
                    var maxAmt = NullableAmount(n["maximum_amount"]);
                    // Type defaults to "fixed" and currency to "SAR" when the reply leaves them
                    // out.
                    list.Add(new CouponInfo(id, code, n["name"]?.GetValue<string>() ?? "", n["type"]?.GetValue<string>() ?? "fixed", JNum(n["amount"]?["amount"]), n["amount"]?["currency"]?.GetValue<string>() ?? "SAR", minAmt, maxAmt.HasValue && maxAmt.Value > 0 ? maxAmt : null));
                }
        }
        catch { }
        return list;
    }

    /// <summary>بحث في قائمة عملاء المتجر — فارغ بلا نص لصفحة أولى سريعة (اقتراحات).</summary>
    public async Task<List<CustomerBrief>> ListCustomersAsync(string? keyword = null, int perPage = 25, CancellationToken ct = default)
        => (await ListCustomersPageAsync(keyword, 1, perPage, ct)).Items;

    /// <summary>صفحة عملاء مع معلومات الصفحات — للتصفح المجدول لكل العملاء.</summary>
    public async Task<CustomersPage> ListCustomersPageAsync(string? keyword = null, int page = 1, int perPage = 25, CancellationToken ct = default)
    {
        // Partial results survive a failure: the catch below returns whatever was mapped before
        // the error.
        var list = new List<CustomerBrief>();
        try
        {
            // The keyword is trimmed and escaped, and it is omitted when blank, which gives the
            // plain first page.
            var path = $"customers?page={page}&per_page={perPage}";
            if (!string.IsNullOrWhiteSpace(keyword)) path += "&keyword=" + Uri.EscapeDataString(keyword.Trim());
            using var resp = await SendAsync(HttpMethod.Get, path, null, null, ct);
            var root = await ReadJsonAsync(resp, ct);
            if (root?["data"] is JsonArray arr)
                foreach (var n in arr)
                {
                    if (n == null) continue;
                    var id = JLong(n["id"]); if (id == 0) continue;
                    list.Add(new CustomerBrief(id, JoinName(n), JoinMobile(n)));
                }
            var pag = root?["pagination"];
            // Unlike the other lists, only currentPage is checked for the current page.
            int cur = pag?["currentPage"]?.GetValue<int?>() ?? page;
            int total = pag?["totalPages"]?.GetValue<int?>() ?? 1;
            int totalItems = pag?["total"]?.GetValue<int?>() ?? list.Count;
            return new CustomersPage(list, cur, total, totalItems);
        }
        catch { return new CustomersPage(list, page, 1, list.Count); }
    }

    /// <summary>
    /// إنشاء طلب (نقطة البيع). يحاول أولاً بلا فرع، وإن رفضت سلة المنتجات ومعه فرع محدّد
    /// يعيد المحاولة بالاستلام من الفرع. النجاح يعني أن الطلب وُلد في المتجر.
    /// </summary>
    public async Task<PosOrderResult> CreatePosOrderAsync(long customerId, IReadOnlyList<PosOrderLine> lines, string currency, EntityId branchId, string? couponCode = null, long? completedStatusId = null, CancellationToken ct = default)
    {
        // An empty line list is rejected before any request is made.
        if (lines.Count == 0) return new PosOrderResult(false, 0, 0, "لا توجد أصناف في الفاتورة.");

        // Builds the create body. withPickup adds pickup delivery and the branch id for the second
        // attempt.
        JsonObject Build(bool withPickup)
        {
            var products = new JsonArray();
            foreach (var l in lines)
            {
                // Products are identified by id, and the quantity is passed through as given.
                var p = new JsonObject
                {
                    ["identifier_type"] = "id",                          // الـ id أسلم من الـ sku المكرر بين المنتجات
                    ["identifier"] = l.ProductId.AsLong,
                    ["quantity"] = l.Quantity,
                };
                // Each (option, value) pair becomes {id, value:[valueId]}, one value per option.
                if (l.Options is { Count: > 0 })
                {
                    var opts = new JsonArray();
                    foreach (var (optId, valId) in l.Options)
                        opts.Add(new JsonObject { ["id"] = optId.AsLong, ["value"] = new JsonArray { valId.AsLong } });
                    p["options"] = opts;
                }
                products.Add(p);
            }
            // The order is sent as already paid with cash on delivery and a zero COD fee in the
            // given currency.
            var body = new JsonObject
            {
                ["customer"] = new JsonObject { ["id"] = customerId },
                ["payment"] = new JsonObject { ["status"] = "paid", ["method"] = "cod", ["cash_on_delivery"] = new JsonObject { ["amount"] = 0, ["currency"] = currency } },
                ["products"] = products,
            };
            // The coupon code is trimmed and sent only when non-blank.
            if (!string.IsNullOrWhiteSpace(couponCode)) body["coupon_code"] = couponCode.Trim();
            // The branch is added only when it is set and numeric, because it is sent as a long.
            if (withPickup && !branchId.IsEmpty && branchId.IsNumeric)
            {
                body["delivery_method"] = "pickup";
                body["branch_id"] = branchId.AsLong;
            }
            return body;
        }

        // بدون فرع أولاً، ثم مع الاستلام من الفرع إن رُفضت المنتجات.
        var (ok, id, refId, error, missing, createdAmounts) = await TryCreateOrderAsync(Build(false), ct);
        // Retries with pickup only when the rejection named the products field and a usable branch
        // exists. Any other failure is returned as is.
        if (!ok && missing && !branchId.IsEmpty && branchId.IsNumeric)
            (ok, id, refId, error, _, createdAmounts) = await TryCreateOrderAsync(Build(true), ct);
        // The error text comes from TryCreateOrderAsync, with field messages joined.
        if (!ok) return new PosOrderResult(false, 0, 0, error);

        // إن مُرّرت حالة الإتمام نحدّث بها الطلب الجديد.
        if (completedStatusId is > 0)
        {
            // The status update is best effort. Any failure, including cancellation, is swallowed
            // because the order already exists.
            try { await UpdateOrderStatusAsync(id, completedStatusId.Value, note: "بيع نقطة البيع (الكاشير)", ct: ct); }
            catch { /* الطلب ولد أصلاً — تعذّر الإتمام لا يلغيه. */ }
        }
        // Amounts come from the create reply via ReadAmounts and may be null when it had none.
        return new PosOrderResult(true, id, refId, null) { Amounts = createdAmounts };
    }

    /// <summary>يرسل طلب الإنشاء ويجمع رسائل أخطاء الحقول؛ missingBranch يعني أن سلة رفضت حقل المنتجات.</summary>
    private async Task<(bool ok, long id, long refId, string? err, bool missingBranch, OrderAmounts? amounts)> TryCreateOrderAsync(JsonObject body, CancellationToken ct)
    {
        // POST is sent once on server errors. A network failure throws out of this method rather
        // than becoming a result.
        using var resp = await SendAsync(HttpMethod.Post, "orders", body, null, ct);
        // Parsed without throwing so the error body can be read on failure.
        var root = await TryReadJsonAsync(resp, ct);
        if (resp.IsSuccessStatusCode)
        {
            var d = Prop(root, "data");
            // On success the id, reference and amounts come from data; missing values read as 0 or
            // null.
            return (true, JLong(Prop(d, "id")), JLong(Prop(d, "reference_id")), null, false, ReadAmounts(d));
        }
        var err = Prop(root, "error");
        var msg = Str(Prop(err, "message"));
        // Without error.message, a generic message with the numeric status is used.
        if (msg.Length == 0) msg = $"فشل إنشاء الطلب ({(int)resp.StatusCode}).";
        bool missingBranch = false;
        var sb = new StringBuilder();
        // Each field error is collected. Array values add every non-empty string and scalar values
        // add their text, each followed by the Arabic semicolon.
        if (Prop(err, "fields") is JsonObject fields)
            foreach (var kv in fields)
            {
                // A "products" key marks the rejection that the caller answers with the branch
                // retry.
                if (kv.Key == "products") missingBranch = true;
                if (kv.Value is JsonArray arr)
                {
                    foreach (var item in arr) { var s = Str(item); if (s.Length > 0) sb.Append(s).Append("؛ "); }
                    continue;
                }
                var text = Str(kv.Value);
                if (text.Length > 0) sb.Append(text).Append("؛ ");
            }
        // Field messages replace the general message. Example: {products:["a","b"], customer:"c"}
        // gives "a؛ b؛ c" with missingBranch true.
        if (sb.Length > 0) msg = sb.ToString().TrimEnd('؛', ' ');
        return (false, 0, 0, msg, missingBranch, null);
    }

    // ── المنتجات ───────────────────────────────────────────────────────────────────

    public async Task<ProductsPage> ListProductsAsync(int page = 1, int perPage = 25, string? keyword = null, string? status = null, long? categoryId = null, CancellationToken ct = default)
    {
        // Filters are appended only when given. The category filter is sent as category.
        var qs = $"products?page={page}&per_page={perPage}";
        if (!string.IsNullOrWhiteSpace(keyword)) qs += "&keyword=" + Uri.EscapeDataString(keyword);
        if (!string.IsNullOrWhiteSpace(status)) qs += "&status=" + Uri.EscapeDataString(status);
        if (categoryId != null) qs += $"&category={categoryId.Value}";
        using var resp = await SendAsync(HttpMethod.Get, qs, null, null, ct);
        var root = await ReadJsonAsync(resp, ct);
        var list = new List<ProductListItem>();
        if (root?["data"] is JsonArray arr)
            foreach (var n in arr)
                if (n != null) list.Add(MapListItem(n));
        var pag = root?["pagination"];
        // Pagination is read the same way as in the other list methods.
        int cur = pag?["currentPage"]?.GetValue<int?>() ?? pag?["current"]?.GetValue<int?>() ?? page;
        int totalPages = pag?["totalPages"]?.GetValue<int?>() ?? 1;
        int total = pag?["total"]?.GetValue<int?>() ?? list.Count;
        return new ProductsPage(list, cur, totalPages, total);
    }

    /// <summary>كل معرّفات المنتجات بحالاتها الثلاث (65/صفحة).
    /// null إذا تجاوز العدد <paramref name="maxProducts"/> أو تعذّر الجلب — عندها لا يُجرى تنظيف جماعي.</summary>
    public async Task<HashSet<EntityId>?> TryListAllProductIdsAsync(int maxProducts = 20000, CancellationToken ct = default)
    {
        // A set, so a product listed under more than one status is counted once.
        var ids = new HashSet<EntityId>();
        try
        {
            // Walks each status separately with 65 per page.
            foreach (var status in new[] { "sale", "hidden", "out" })
            {
                int page = 1;
                int totalPages = 1;
                do
                {
                    var result = await ListProductsAsync(page, 65, null, status, null, ct);
                    foreach (var item in result.Items) ids.Add(item.Id);
                    // The total is re-read from every page, with at least 1 so the loop always
                    // advances.
                    totalPages = Math.Max(1, result.TotalPages);
                    // Checked after each page. With maxProducts 100, two pages of 65 reach 130 and
                    // give null.
                    if (ids.Count > maxProducts) return null;
                    // An empty page ends that status early, whatever totalPages says.
                    if (result.Items.Count == 0) break;
                    page++;
                } while (page <= totalPages);
            }
            // Any exception in any page makes the whole method return null instead of a partial
            // set.
            return ids;
        }
        catch { return null; }
    }

    /// <summary>يجلب معرّف منتج بالرقم التسلسلي عبر بحث المنتجات مع تحقّق دقيق للرقم التسلسلي.</summary>
    public async Task<EntityId> TryFindProductIdBySkuAsync(string? sku, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(sku)) return EntityId.None;
        try
        {
            // Only the first page of the keyword search, 25 by default, is checked.
            var page = await ListProductsAsync(keyword: sku.Trim(), ct: ct);
            // Exact SKU match after trimming, ignoring case, so partial keyword hits are rejected.
            var match = page.Items.FirstOrDefault(i => string.Equals(i.Sku?.Trim(), sku.Trim(), StringComparison.OrdinalIgnoreCase));
            return match?.Id ?? EntityId.None;
        }
        catch { return EntityId.None; }
    }

    /// <summary>يجلب عنصر قائمة منتج بالمعرّف، أو null عند التعذّر.</summary>
    public async Task<ProductListItem?> TryGetProductListItemAsync(EntityId id, CancellationToken ct = default)
    {
        try
        {
            // Any failure gives null instead of throwing.
            using var resp = await SendAsync(HttpMethod.Get, $"products/{id}", null, null, ct);
            var d = (await ReadJsonAsync(resp, ct))?["data"];
            return d == null ? null : MapListItem(d);
        }
        catch { return null; }
    }

    /// <summary>
    /// Maps a product list node using the forgiving readers, so string, number and nested money
    /// shapes all work.
    /// </summary>
    internal static ProductListItem MapListItem(JsonNode node)
    {
        var price = Prop(node, "price");
        var options = Prop(node, "options");
        string? imageUrl = null;
        // The first images entry may be a URL string or an object with url. Without images, a
        // scalar main_image is used.
        if (Prop(node, "images") is JsonArray images && images.Count > 0)
        {
            var first = images[0];
            imageUrl = first is JsonValue ? Str(first) : Str(Prop(first, "url"));
        }
        else if (Prop(node, "main_image") is JsonValue mainImage)
        {
            imageUrl = Str(mainImage);
        }
        // An empty URL string is turned into null so callers only test for null.
        if (imageUrl != null && imageUrl.Length == 0) imageUrl = null;

        var sku = Str(Prop(node, "sku"));
        var barcode = Str(Prop(node, "barcode"));
        // gtin fills in for a missing barcode.
        if (barcode.Length == 0) barcode = Str(Prop(node, "gtin"));
        var url = Str(Prop(Prop(node, "urls"), "customer"));
        // The storefront link comes from urls.customer, else from url.
        if (url.Length == 0) url = Str(Prop(node, "url"));
        // A zero or missing sale price becomes null below.
        var salePrice = Money(Prop(node, "sale_price"));

        return new ProductListItem
        {
            Id = (EntityId)JLong(Prop(node, "id")),
            Name = Str(Prop(node, "name")),
            Sku = sku,
            Barcode = barcode,
            Status = Str(Prop(node, "status")),
            Quantity = GetDouble(Prop(node, "quantity")),
            UnlimitedQuantity = JBool(Prop(node, "unlimited_quantity")),
            PriceAmount = Money(price),
            SalePrice = salePrice > 0 ? salePrice : (double?)null,
            Currency = CurrencyOf(price),
            ImageUrl = imageUrl,
            Url = url,
            VariantValues = ParseVariantValues(options),
            HasVariants = options is JsonArray opts && opts.Any(o => Str(Prop(o, "purpose")) == "variants"),
        };
    }

    /// <summary>قيم خيارات المتغيرات (purpose = variants) مع معرّف الخيار والقيمة.</summary>
    private static List<ProductVariantValue> ParseVariantValues(JsonNode? options)
    {
        // Only options with purpose "variants" contribute, and values with id 0 are skipped.
        var list = new List<ProductVariantValue>();
        if (options is not JsonArray arr) return list;
        foreach (var option in arr)
        {
            // The comparison is exact, so any other purpose or letter case is ignored.
            if ((option?["purpose"]?.GetValue<string>() ?? "") != "variants") continue;
            var optionId = JLong(option?["id"]);
            if (option?["values"] is not JsonArray values) continue;
            foreach (var value in values)
            {
                var valueId = JLong(value?["id"]);
                if (valueId != 0)
                    list.Add(new ProductVariantValue { OptionId = (EntityId)optionId, ValueId = (EntityId)valueId, Name = value?["name"]?.GetValue<string>() ?? "" });
            }
        }
        return list;
    }

    // ── تفاصيل منتج ────────────────────────────────────────────────────────────────

    /// <param name="language">رمز اللغة (ar/en) — يُمرَّر كترويسة Accept-Language لجلب النصوص مُترجَمة من سلة.</param>
    public async Task<ProductDetail> GetProductAsync(EntityId id, string? language, CancellationToken ct = default)
    {
        // language becomes Accept-Language on this GET, so texts come back in that language.
        using var resp = await SendAsync(HttpMethod.Get, $"products/{id}", null, language, ct);
        var root = await ReadJsonAsync(resp, ct);
        // A reply without data throws instead of returning an empty product.
        var data = root?["data"] ?? throw new InvalidOperationException("استجابة غير متوقّعة من سلة.");
        return MapDetail(data);
    }

    /// <summary>
    /// Maps full product data. Missing fields get defaults: currency "SAR", status "sale", weight
    /// type "kg".
    /// </summary>
    private static ProductDetail MapDetail(JsonNode node)
    {
        var price = node["price"];
        var sale = node["sale_price"];
        // Ends as the first image URL unless an image flagged main appears. Among flagged images
        // the last one wins: u1, u2 (main), u3 gives u2.
        string? mainImageUrl = null;
        var images = new List<ProductImage>();
        if (node["images"] is JsonArray arr)
            foreach (var img in arr)
            {
                if (img == null) continue;
                // The image URL is taken from url or image; entries with neither are skipped.
                var url = img["url"]?.GetValue<string>() ?? img["image"]?.GetValue<string>() ?? "";
                if (string.IsNullOrEmpty(url)) continue;
                var isMain = img["main"]?.GetValue<bool?>() ?? false;
                images.Add(new ProductImage { Id = (EntityId)(img["id"]?.GetValue<long?>() ?? 0), Url = url, Main = isMain });
                if (mainImageUrl == null || isMain) mainImageUrl = url;
            }

        double? salePrice = null;
        // The sale price is kept only when positive.
        var saleAmount = GetDouble(sale?["amount"]);
        if (saleAmount > 0) salePrice = saleAmount;

        // The brand id comes from brand.id, else from brand_id.
        var brandId = node["brand"]?["id"]?.GetValue<long?>();
        return new ProductDetail
        {
            Id = (EntityId)(node["id"]?.GetValue<long?>() ?? 0),
            Name = node["name"]?.GetValue<string>() ?? "",
            Description = node["description"]?.GetValue<string>() ?? "",
            Price = GetDouble(price?["amount"]),
            Currency = price?["currency"]?.GetValue<string>() ?? "SAR",
            SalePrice = salePrice,
            Quantity = GetDouble(node["quantity"]),
            UnlimitedQuantity = node["unlimited_quantity"]?.GetValue<bool?>() ?? false,
            Sku = node["sku"]?.GetValue<string>() ?? "",
            Status = node["status"]?.GetValue<string>() ?? "sale",
            MainImageUrl = mainImageUrl,
            Images = images,
            Subtitle = node["subtitle"]?.GetValue<string>() ?? "",
            CostPrice = NullableAmount(node["cost_price"]),
            Weight = node["weight"] != null ? GetDouble(node["weight"]) : (double?)null,
            WeightType = node["weight_type"]?.GetValue<string>() ?? "kg",
            Mpn = node["mpn"]?.GetValue<string>() ?? "",
            Gtin = node["gtin"]?.GetValue<string>() ?? "",
            MaxQtyPerOrder = node["maximum_quantity_per_order"] != null ? GetDouble(node["maximum_quantity_per_order"]) : (double?)null,
            RequireShipping = node["require_shipping"]?.GetValue<bool?>() ?? false,
            MetaTitle = node["metadata_title"]?.GetValue<string>() ?? "",
            MetaDescription = node["metadata_description"]?.GetValue<string>() ?? "",
            MetaUrl = node["metadata_url"]?.GetValue<string>() ?? "",
            CategoryIds = ExtractIds(node["categories"]),
            BrandId = brandId ?? node["brand_id"]?.GetValue<long?>(),
            TagIds = ExtractIds(node["tags"]),
        };
    }

    /// <summary>معرّفات من مصفوفة كائنات {id} أو أرقام مباشرة.</summary>
    private static List<long> ExtractIds(JsonNode? arr)
    {
        // Accepts arrays of {id} objects or bare numbers. [{id:3}, 5, "7", 0] gives [3, 5]; the
        // string is not parsed and 0 is dropped.
        var list = new List<long>();
        if (arr is JsonArray items)
            foreach (var n in items)
            {
                if (n == null) continue;
                var id = n is JsonObject ? n["id"]?.GetValue<long?>() : GetLong(n);
                if (id is > 0) list.Add(id.Value);
            }
        return list;
    }

    /// <summary>
    /// Returns null for anything but a JSON number that fits a long.
    /// </summary>
    private static long? GetLong(JsonNode? n)
    {
        if (n == null) return null;
        // GetValueKind gates on numbers. A fractional number throws in GetValue<long> and becomes
        // null through the catch.
        try { return n.GetValueKind() == JsonValueKind.Number ? n.GetValue<long>() : (long?)null; }
        catch { return null; }
    }

    /// <summary>مبلغ موجب من كائن {amount} أو رقم مباشر — null إن لم يكن موجباً.</summary>
    private static double? NullableAmount(JsonNode? n)
    {
        // Missing means null, which for the cost price means "not set".
        if (n == null) return null;
        // An object is read through amount, a scalar directly. {amount:0} and "abc" both give 0
        // and then null.
        var value = n is JsonObject ? GetDouble(n["amount"]) : GetDouble(n);
        return value > 0 ? value : null;
    }

    /// <summary>
    /// Like JNum but strict about kind: only strings and numbers are read, while booleans, objects
    /// and arrays give 0.
    /// </summary>
    private static double GetDouble(JsonNode? n)
    {
        if (n == null) return 0;
        try
        {
            return n.GetValueKind() switch
            {
                JsonValueKind.String => double.TryParse(n.GetValue<string>(), out var d) ? d : 0,
                JsonValueKind.Number => n.GetValue<double>(),
                _ => 0,
            };
        }
        catch { return 0; }
    }

    /// <inheritdoc/>
    public Task UpdateProductAsync(EntityId id, ProductWrite product, CancellationToken ct = default)
        => UpdateProductAsync(id, ToJson(product), ct);

    /// <summary>
    /// Shared by UpdateProductAsync and UpdateProductSeoAsync. It sends only the keys present in
    /// body.
    /// </summary>
    private async Task UpdateProductAsync(EntityId id, JsonObject body, CancellationToken ct = default)
    {
        using var resp = await SendAsync(HttpMethod.Put, $"products/{id}", body, null, ct);
        await ReadJsonAsync(resp, ct);
    }

    // ── الماركات والوسوم ───────────────────────────────────────────────────────────

    /// <summary>كل الماركات (id + name).</summary>
    public async Task<List<NamedItem>> ListBrandsAsync(CancellationToken ct = default)
    {
        var list = new List<NamedItem>();
        try
        {
            // Only the first page of 100 brands is read.
            using var resp = await SendAsync(HttpMethod.Get, "brands?per_page=100", null, null, ct);
            var root = await ReadJsonAsync(resp, ct);
            if (root?["data"] is JsonArray arr)
                foreach (var n in arr)
                {
                    // A null entry or missing id reads as 0 and is skipped.
                    var id = n?["id"]?.GetValue<long?>() ?? 0;
                    if (id != 0) list.Add(new NamedItem(id, n?["name"]?.GetValue<string>() ?? ""));
                }
        }
        catch { /* قائمة فارغة تعني تعذّراً */ }
        return list;
    }

    /// <summary>كل الوسوم.</summary>
    public async Task<List<NamedItem>> ListTagsAsync(CancellationToken ct = default)
    {
        var list = new List<NamedItem>();
        try
        {
            // Tags come from the products/tags endpoint, first 100 only.
            using var resp = await SendAsync(HttpMethod.Get, "products/tags?per_page=100", null, null, ct);
            var root = await ReadJsonAsync(resp, ct);
            if (root?["data"] is JsonArray arr)
                foreach (var n in arr)
                {
                    var id = n?["id"]?.GetValue<long?>() ?? 0;
                    if (id != 0) list.Add(new NamedItem(id, n?["name"]?.GetValue<string>() ?? ""));
                }
        }
        catch { /* كما في الماركات: القائمة الفارغة تعني تعذّراً */ }
        return list;
    }

    /// <summary>يرفع صورة ملف محلي للمنتج — multipart مع حقل باسم photo.</summary>
    public async Task<EntityId> AttachImageAsync(EntityId productId, string filePath, bool main, CancellationToken ct = default)
    {
        // SendAsync only sends JSON bodies, so this multipart upload is built by hand with one
        // token and a single attempt, without the 401 refresh or retries.
        var token = await _session.GetValidAccessTokenAsync(ct);
        using var form = new MultipartFormDataContent();
        // The whole file is read into memory before sending.
        using var fileContent = new ByteArrayContent(await File.ReadAllBytesAsync(filePath, ct));
        // Content type is guessed from the file extension.
        fileContent.Headers.ContentType = new MediaTypeHeaderValue(GuessMime(filePath));
        // The field name "photo" is what the endpoint receives the file under, with the local file
        // name.
        form.Add(fileContent, "photo", Path.GetFileName(filePath));
        // The main flag is sent as the form field "true", and only when requested.
        if (main) form.Add(new StringContent("true"), "main");
        using var req = new HttpRequestMessage(HttpMethod.Post, $"https://api.salla.dev/admin/v2/products/{productId}/images") { Content = form };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        using var resp = await _http.SendAsync(req, ct);
        // A failed status throws StoreApiException here. A missing id returns 0.
        var root = await ReadJsonAsync(resp, ct);
        var id = root?["data"]?["id"]?.GetValue<long?>() ?? 0;
        return (EntityId)id;
    }

    /// <summary>يرفع الصورة مباشرة من بايتات في الذاكرة (مثلاً صورة الباركود المُولَّدة) بدلاً من الاعتماد على ملف على القرص.</summary>
    public async Task<EntityId> AttachImageBytesAsync(EntityId productId, byte[] bytes, string fileName, bool main, CancellationToken ct = default)
    {
        var token = await _session.GetValidAccessTokenAsync(ct);
        using var form = new MultipartFormDataContent();
        using var content = new ByteArrayContent(bytes);
        content.Headers.ContentType = new MediaTypeHeaderValue(GuessMime(fileName));
        // A blank file name is sent as "image.jpg"; the content type above is still guessed from
        // the name that was passed in.
        form.Add(content, "photo", string.IsNullOrWhiteSpace(fileName) ? "image.jpg" : fileName);
        if (main) form.Add(new StringContent("true"), "main");
        using var req = new HttpRequestMessage(HttpMethod.Post, $"https://api.salla.dev/admin/v2/products/{productId}/images") { Content = form };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        using var resp = await _http.SendAsync(req, ct);
        // A failed status throws InvalidOperationException with the code before the body is read,
        // unlike AttachImageAsync.
        if (!resp.IsSuccessStatusCode) throw new InvalidOperationException($"رفع الصورة فشل ({(int)resp.StatusCode})");
        var root = await ReadJsonAsync(resp, ct);
        var id = root?["data"]?["id"]?.GetValue<long?>() ?? 0;
        return (EntityId)id;
    }

    /// <summary>حذف صورة من منتج دون المساس بالباقي.</summary>
    public async Task DeleteImageAsync(EntityId imageId, CancellationToken ct = default)
    {
        // Images are deleted by their own id, without the product id.
        using var resp = await SendAsync(HttpMethod.Delete, $"products/images/{imageId}", null, null, ct);
        await ReadJsonAsync(resp, ct);
    }

    /// <summary>إعادة ترتيب/تمييز صورة — يُمرَّر ما تغيّر فقط.</summary>
    public async Task UpdateImageAsync(EntityId imageId, bool? main = null, int? sort = null, CancellationToken ct = default)
    {
        // Only the given fields are sent. With both null the body is an empty object.
        var body = new JsonObject();
        if (main.HasValue) body["main"] = main.Value;
        if (sort.HasValue) body["sort"] = sort.Value;
        // POST, so it is not repeated on server errors.
        using var resp = await SendAsync(HttpMethod.Post, $"products/images/{imageId}", body, null, ct);
        await ReadJsonAsync(resp, ct);
    }

    /// <summary>حذف منتج نهائياً.</summary>
    public async Task DeleteProductAsync(EntityId productId, CancellationToken ct = default)
    {
        // ReadJsonAsync turns a failed delete into StoreApiException.
        using var resp = await SendAsync(HttpMethod.Delete, $"products/{productId}", null, null, ct);
        await ReadJsonAsync(resp, ct);
    }

    /// <summary>ينشئ خيار منتج (radio) بقيمه ويرجع (اسم القيمة ← معرّفها) بعد الإضافة.</summary>
    public async Task<Dictionary<string, EntityId>> CreateProductOptionAsync(EntityId productId, string name, List<string> values, CancellationToken ct = default)
    {
        // الخيار يحتاج type؛ نستخدم radio بقيم نصّية.
        var body = new JsonObject
        {
            ["name"] = name,
            ["type"] = "radio",
            ["values"] = new JsonArray(values.Select(v => (JsonNode)new JsonObject { ["name"] = v }).ToArray()),
        };
        // Creates the option and its values in one POST.
        using var resp = await SendAsync(HttpMethod.Post, $"products/{productId}/options", body, null, ct);
        var root = await ReadJsonAsync(resp, ct);
        // Case-insensitive keys so callers can look values up regardless of letter case. A
        // duplicate name keeps the last id.
        var map = new Dictionary<string, EntityId>(StringComparer.OrdinalIgnoreCase);
        if (root?["data"]?["values"] is JsonArray arr)
            foreach (var n in arr)
            {
                var vName = n?["name"]?.GetValue<string>() ?? "";
                var vId = n?["id"]?.GetValue<long?>() ?? 0;
                // Values the reply returned without a name or id are left out of the map.
                if (!string.IsNullOrEmpty(vName) && vId != 0) map[vName] = (EntityId)vId;
            }
        return map;
    }

    /// <summary>جلب متغيرات المنتج مع ربطها بمعرّفات قيم الأبعاد (related_option_values).</summary>
    public async Task<List<(EntityId VariantId, List<EntityId> OptionValueIds)>> GetProductVariantsAsync(EntityId productId, CancellationToken ct = default)
    {
        using var resp = await SendAsync(HttpMethod.Get, $"products/{productId}/variants", null, null, ct);
        var root = await ReadJsonAsync(resp, ct);
        // related_option_values are read as numbers. Variants with id 0 are dropped, and each kept
        // one carries the ids of its option values.
        var result = new List<(EntityId variantId, List<EntityId> relatedValueIds)>();
        if (root?["data"] is JsonArray arr)
            foreach (var n in arr)
            {
                if (n == null) continue;
                var id = n["id"]?.GetValue<long?>() ?? 0;
                var related = new List<EntityId>();
                if (n["related_option_values"] is JsonArray rel)
                    foreach (var rv in rel)
                    {
                        // Non-numeric entries would throw in GetValue<long?>; zeros are skipped.
                        var vid = rv?.GetValue<long?>() ?? 0;
                        if (vid != 0) related.Add((EntityId)vid);
                    }
                if (id != 0) result.Add(((EntityId)id, related));
            }
        return result;
    }

    /// <summary>قراءة تفاصيل متغيرات منتج موجود (سعر/كميّة/SKU/باركود).</summary>
    public async Task<List<VariantDetail>> GetProductVariantsFullAsync(EntityId productId, CancellationToken ct = default)
    {
        using var resp = await SendAsync(HttpMethod.Get, $"products/{productId}/variants", null, null, ct);
        var root = await ReadJsonAsync(resp, ct);
        var list = new List<VariantDetail>();
        if (root?["data"] is JsonArray arr)
            foreach (var n in arr)
            {
                if (n == null) continue;
                var id = n["id"]?.GetValue<long?>() ?? 0;
                var related = new List<EntityId>();
                if (n["related_option_values"] is JsonArray rel)
                    foreach (var rv in rel) { var vid = rv?.GetValue<long?>() ?? 0; if (vid != 0) related.Add((EntityId)vid); }
                // Unlike GetProductVariantsAsync, a variant with id 0 is kept. The last two fields
                // are filled with "" and null because the reply is not read for them.
                list.Add(new VariantDetail((EntityId)id, related, n["barcode"]?.GetValue<string>() ?? "", n["sku"]?.GetValue<string>() ?? "", GetDouble(n["stock_quantity"]), n["unlimited_quantity"]?.GetValue<bool?>() ?? false, GetDouble(n["price"]?["amount"]), "", null));
            }
        return list;
    }

    /// <summary>تحديث متغير موجود (سعر/كميّة/SKU).</summary>
    public async Task UpdateVariantAsync(EntityId variantId, double price, string? sku, double quantity, CancellationToken ct = default)
    {
        // Price and quantity are always sent. SKU is sent only when non-blank, so a blank value
        // leaves the stored SKU as it was.
        var body = new JsonObject { ["price"] = price, ["quantity"] = quantity };
        if (!string.IsNullOrWhiteSpace(sku)) body["sku"] = sku;
        using var resp = await SendAsync(HttpMethod.Put, $"products/variants/{variantId}", body, null, ct);
        await ReadJsonAsync(resp, ct);
    }

    /// <inheritdoc/>
    public Task<EntityId> CreateProductAsync(ProductWrite product, CancellationToken ct = default)
        => CreateProductAsync(ToJson(product), ct);

    private async Task<EntityId> CreateProductAsync(JsonObject body, CancellationToken ct = default)
    {
        // product_type defaults to "product" when the write model did not set one.
        if (body["product_type"] == null) body["product_type"] = "product";
        using var resp = await SendAsync(HttpMethod.Post, "products", body, null, ct);
        var root = await ReadJsonAsync(resp, ct);
        // Returns the new id, or 0 when the reply carries none.
        var id = root?["data"]?["id"]?.GetValue<long?>() ?? 0;
        return (EntityId)id;
    }

    /// <summary>يربط صورة بالمنتج من رابط مباشر.</summary>
    public async Task AttachImageByUrlAsync(EntityId productId, string url, bool main = false, CancellationToken ct = default)
    {
        // The image is linked from a URL under the "original" key instead of being uploaded.
        var body = new JsonObject { ["original"] = url };
        if (main) body["main"] = true;
        using var resp = await SendAsync(HttpMethod.Post, $"products/{productId}/images", body, null, ct);
        // A failed status throws InvalidOperationException with the code before the body is read.
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"ربط الصورة بالرابط فشل ({(int)resp.StatusCode})");
        await ReadJsonAsync(resp, ct);
    }

    /// <summary>
    /// Matches the extension without case. Unknown or missing extensions give
    /// application/octet-stream.
    /// </summary>
    private static string GuessMime(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".webp" => "image/webp",
        ".gif" => "image/gif",
        ".bmp" => "image/bmp",
        _ => "application/octet-stream",
    };

    /// <summary>
    /// Any failure gives null, so callers can treat a missing name as unknown.
    /// </summary>
    public async Task<string?> TryGetStoreNameAsync(CancellationToken ct = default)
    {
        try
        {
            using var resp = await SendAsync(HttpMethod.Get, "store/info", null, null, ct);
            var root = await ReadJsonAsync(resp, ct);
            return root?["data"]?["name"]?.GetValue<string>();
        }
        catch { return null; }
    }

    /// <summary>بيانات المتجر: المعرّف داخل سلة والاسم والدومين والعملة والرقم الضريبي — null لو تعذّر الجلب أو غاب المعرّف.</summary>
    public async Task<StoreInfo?> TryGetStoreInfoAsync(CancellationToken ct = default)
    {
        try
        {
            using var resp = await SendAsync(HttpMethod.Get, "store/info", null, null, ct);
            var d = (await ReadJsonAsync(resp, ct))?["data"];
            // The store id may arrive as a number or a string. Anything that does not parse stays
            // 0.
            long id = 0; var idNode = d?["id"];
            if (idNode != null) { try { id = idNode.GetValue<long>(); } catch { long.TryParse(idNode.ToString(), out id); } }
            var name = d?["name"]?.GetValue<string>() ?? "";
            // domain falls back to url, and the currency to "SAR".
            var domain = d?["domain"]?.GetValue<string>() ?? d?["url"]?.GetValue<string>() ?? "";
            var currency = d?["currency"]?.GetValue<string>() ?? "SAR";
            var taxNumber = d?["licenses"]?["tax_number"]?.GetValue<string>() ?? "";
            // A missing or zero id makes the whole result null, even when other fields were read.
            return id == 0 ? null : new StoreInfo(id, name, domain.Trim(), currency, taxNumber.Trim());
        }
        catch { return null; }
    }

    // ── تصدير البيانات (سلة تصدر ملفاً غير متزامن) ──────────────────────────────────

    /// <summary>أنواع التصدير المدعومة (الأسماء كما تظهر في لوحة سلة).</summary>
    private static readonly (string key, string label)[] SallaExportTypes =
    {
        ("products",          "المنتجات كاملة"),
        ("quantities",        "الكميات (المخزون)"),
        ("prices",            "الأسعار"),
        ("seo",               "بيانات SEO"),
        ("category",          "الأقسام"),
        ("brand",             "الماركات"),
        ("hs-codes",          "أكواد HS الجمركية"),
        ("product-sample",    "قالب استيراد المنتجات"),
        ("category-sample",   "قالب استيراد الأقسام"),
        ("brand-sample",      "قالب استيراد الماركات"),
    };

    /// <inheritdoc/>
    public IReadOnlyList<(string Type, string Label)> ExportTypes => SallaExportTypes;

    /// <summary>طلب تصدير ملف — سلة تحضّره في الخلفية وترجع رسالة تأكيد.</summary>
    public async Task<string> RequestExportAsync(string type, string format = "xlsx", CancellationToken ct = default)
    {
        // Every export type is posted to the same endpoint; only the type and format fields
        // change.
        var body = new JsonObject { ["type"] = type, ["format"] = format };
        using var resp = await SendAsync(HttpMethod.Post, "exports/products", body, null, ct);
        var root = await ReadJsonAsync(resp, ct);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(root?["error"]?["message"]?.GetValue<string>() ?? $"فشل طلب التصدير ({(int)resp.StatusCode}).");
        // The confirmation text comes from data.message, with a default text when it is absent.
        return root?["data"]?["message"]?.GetValue<string>() ?? "تم إرسال الطلب.";
    }

    // ── بيانات SEO لصفحة المتجر الرئيسية ───────────────────────────────────────────

    /// <summary>جلب SEO المتجر لصفحة التعديل — null لو متعذّر.</summary>
    public async Task<StoreSeo?> TryGetStoreSeoAsync(CancellationToken ct = default)
    {
        try
        {
            using var resp = await SendAsync(HttpMethod.Get, "seo", null, null, ct);
            // A failed status gives null without throwing.
            if (!resp.IsSuccessStatusCode) return null;
            var data = (await ReadJsonAsync(resp, ct))?["data"];
            if (data == null) return null;
            // Fields are read from data.metadata when present, else from data itself.
            var m = data["metadata"] ?? data;           // البيانات قد تأتي داخل metadata أو مباشرة
            return new StoreSeo(m["title"]?.GetValue<string>() ?? "", m["description"]?.GetValue<string>() ?? "", m["keywords"]?.GetValue<string>() ?? "");
        }
        catch { return null; }
    }

    /// <summary>حفظ SEO المتجر. نجرّب شكلين للجسم بالترتيب: الكائن المُسطّح ثم المتداخل داخل metadata.</summary>
    public async Task<ReplyResult> UpdateStoreSeoAsync(StoreSeo seo, CancellationToken ct = default)
    {
        // The same three fields are sent first flat, then wrapped in metadata; the first shape
        // that succeeds ends the loop.
        static JsonObject Body(StoreSeo s) => new() { ["title"] = s.Title, ["description"] = s.Description, ["keywords"] = s.Keywords };
        JsonObject[] shapes = { Body(seo), new JsonObject { ["metadata"] = Body(seo) } };
        string lastError = "";
        int lastStatus = 0;
        foreach (var b in shapes)
        {
            try
            {
                using var resp = await SendAsync(HttpMethod.Put, "seo", b, null, ct);
                // Recorded before the body is read, so a failure still reports its status code.
                lastStatus = (int)resp.StatusCode;
                // A non-2xx reply throws here, which moves on to the next shape.
                await ReadJsonAsync(resp, ct);
                return new ReplyResult(true, "تم الحفظ ✓");
            }
            catch (StoreApiException ex) { lastStatus = ex.StatusCode; lastError = ex.Message; }
            catch (Exception ex) { lastError = ex.Message; }
        }
        // Only when no attempt yielded a message is one built from the last status: 401 or 403
        // point to the missing SEO permission, and any other code is quoted.
        if (lastError.Length == 0)
        {
            var authStatus = lastStatus == 401 || lastStatus == 403;
            lastError = authStatus
                ? "سلة رفضت الحفظ، صلاحية «تحسين محركات البحث» ناقصة في التطبيق."
                : $"سلة رفضت الحفظ (HTTP {lastStatus}).";
        }
        return new ReplyResult(false, lastError);
    }

    /// <summary>تحديث SEO منتج (metadata_title / metadata_description).</summary>
    public async Task UpdateProductSeoAsync(EntityId productId, string? title, string? description, CancellationToken ct = default)
    {
        // Only non-blank, trimmed values are sent, so a blank title keeps the stored one.
        var body = new JsonObject();
        if (!string.IsNullOrWhiteSpace(title)) body["metadata_title"] = title.Trim();
        if (!string.IsNullOrWhiteSpace(description)) body["metadata_description"] = description.Trim();
        // When both values are blank no request is made at all.
        if (body.Count == 0) return;                       // لا شيء يُحفظ — لا طلب فارغ (يرفضه الخادم: Missing request body)
        await UpdateProductAsync(productId, body, ct);
    }

    // ── تحويل نماذج الكتابة إلى Json ───────────────────────────────────────────────

    /// <summary>جسم المنتج: الحقول المحدّدة فقط، مع ترجمة إنجليزية لا تُرسل منها حقول مطابقة للنص العربي.</summary>
    internal static JsonObject ToJson(ProductWrite p)
    {
        // Each Optional field is written only when set. A field set to null is written as JSON
        // null, which is not the same as leaving it out.
        var o = new JsonObject();
        if (p.Name.TryGet(out var name)) o["name"] = name;
        if (p.Subtitle.TryGet(out var subtitle)) o["subtitle"] = subtitle;
        if (p.Description.TryGet(out var description)) o["description"] = description;
        if (p.ProductType.TryGet(out var productType)) o["product_type"] = productType;
        // The enum status is sent as Salla's value: hidden, out or sale.
        if (p.Status.TryGet(out var status)) o["status"] = ToSalla(status);
        if (p.Sku.TryGet(out var sku)) o["sku"] = sku;
        if (p.Mpn.TryGet(out var mpn)) o["mpn"] = mpn;
        if (p.Gtin.TryGet(out var gtin)) o["gtin"] = gtin;
        if (p.Price.TryGet(out var price)) o["price"] = price;
        if (p.SalePrice.TryGet(out var salePrice)) o["sale_price"] = salePrice;
        if (p.CostPrice.TryGet(out var costPrice)) o["cost_price"] = costPrice;
        if (p.Quantity.TryGet(out var quantity)) o["quantity"] = quantity;
        if (p.MaxQuantityPerOrder.TryGet(out var maxQuantity)) o["maximum_quantity_per_order"] = maxQuantity;
        if (p.Weight.TryGet(out var weight)) o["weight"] = weight;
        if (p.WeightType.TryGet(out var weightType)) o["weight_type"] = weightType;
        if (p.RequireShipping.TryGet(out var requireShipping)) o["require_shipping"] = requireShipping;
        // Category and tag lists are sent only when set and non-null, as arrays of ids.
        if (p.CategoryIds.TryGet(out var categoryIds) && categoryIds != null)
            o["categories"] = new JsonArray(categoryIds.Select(id => (JsonNode)JsonValue.Create(id)).ToArray());
        if (p.Tags.TryGet(out var tags) && tags != null)
            o["tags"] = new JsonArray(tags.Select(id => (JsonNode)JsonValue.Create(id)).ToArray());
        if (p.BrandId.TryGet(out var brandId)) o["brand_id"] = brandId;
        if (p.MetaTitle.TryGet(out var metaTitle)) o["metadata_title"] = metaTitle;
        if (p.MetaDescription.TryGet(out var metaDescription)) o["metadata_description"] = metaDescription;
        if (p.MetaUrl.TryGet(out var metaUrl)) o["metadata_url"] = metaUrl;
        // English texts go under translations.en, and only those that differ from the Arabic
        // value.
        if (p.English.TryGet(out var english) && english != null)
        {
            var en = new JsonObject();
            // When the Arabic name is unset the English one is always sent. "X" in both is left
            // out.
            if (english.Name.TryGet(out var enName) && !SameAsArabic(enName, p.Name)) en["name"] = enName;
            if (english.Subtitle.TryGet(out var enSubtitle) && !SameAsArabic(enSubtitle, p.Subtitle)) en["subtitle"] = enSubtitle;
            if (english.Description.TryGet(out var enDescription) && !SameAsArabic(enDescription, p.Description)) en["description"] = enDescription;
            // translations is added only when at least one English field survived.
            if (en.Count > 0) o["translations"] = new JsonObject { ["en"] = en };
        }
        return o;
    }

    /// <summary>
    /// Trimmed ordinal comparison with null read as "". An unset Arabic value never counts as
    /// equal.
    /// </summary>
    private static bool SameAsArabic(string? english, Optional<string> arabic)
    {
        if (!arabic.TryGet(out var ar)) return false;
        return string.Equals((english ?? "").Trim(), (ar ?? "").Trim(), StringComparison.Ordinal);
    }

    /// <summary>جسم القسم: الحقول المحدّدة فقط، والاسم الإنجليزي داخل translations.en.</summary>
    internal static JsonObject ToJson(CategoryWrite c)
    {
        // Only set fields are written. The status goes through ToSalla: hidden or active.
        var o = new JsonObject();
        if (c.Name.TryGet(out var name)) o["name"] = name;
        if (c.Status.TryGet(out var status)) o["status"] = ToSalla(status);
        if (c.ParentId.TryGet(out var parentId)) o["parent_id"] = parentId;
        if (c.ImageUrl.TryGet(out var imageUrl)) o["image"] = imageUrl;
        // A set English name is always nested under translations.en, even when it matches the
        // Arabic one.
        if (c.EnglishName.TryGet(out var englishName))
            o["translations"] = new JsonObject { ["en"] = new JsonObject { ["name"] = englishName } };
        return o;
    }

    // ── الإرسال + قراءة الرد ───────────────────────────────────────────────────────

    /// <summary>أقصى انتظار بين المحاولات حتى لو طلبت سلة أكثر.</summary>
    internal static readonly TimeSpan MaxRetryWait = TimeSpan.FromSeconds(30);

    /// <summary>
    /// يرسل الطلب بالتوكن الحالي. 401 يجدّد التوكن مرة ويعيد؛ 429، وأخطاء الشبكة والخادم (لغير POST/PATCH
    /// حتى لا يتكرر الإنشاء) تُعاد حتى 4 محاولات بانتظار متزايد أو بحسب Retry-After.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string relativeUrl, JsonObject? body, string? language, CancellationToken ct)
    {
        // Allows one token refresh per call. A second 401 is returned to the caller.
        bool refreshedFor401 = false;
        // attempt also counts the 401 refresh. Trace: 401, refresh; attempt 2 gets 429 and waits 2
        // s; attempt 3 gets a 500 on GET and waits 4 s; attempt 4 returns whatever arrives.
        for (int attempt = 1; ; attempt++)
        {
            // Fetched on every attempt, so the token from ForceRefreshAccessTokenAsync is used
            // after a 401.
            var token = await _session.GetValidAccessTokenAsync(ct);
            // A new HttpRequestMessage per attempt, since HttpClient does not send the same
            // request message twice.
            using var req = new HttpRequestMessage(method, "https://api.salla.dev/admin/v2/" + relativeUrl);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            if (!string.IsNullOrEmpty(language))
            {
                // The language goes into Accept-Language on GET and Content-Language on other
                // methods.
                if (method == HttpMethod.Get) req.Headers.TryAddWithoutValidation("Accept-Language", language);
                else req.Headers.TryAddWithoutValidation("Content-Language", language);
            }
            if (body != null)
            {
                // The body is serialized fresh each attempt as UTF-8 JSON.
                req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
                if (!string.IsNullOrEmpty(language) && method != HttpMethod.Get)
                    req.Content.Headers.TryAddWithoutValidation("Content-Language", language);
            }

            HttpResponseMessage resp;
            try
            {
                // Timeouts surface as TaskCanceledException, which is not an HttpRequestException
                // and is not retried below.
                resp = await _http.SendAsync(req, ct);
            }
            catch (HttpRequestException ex) when (attempt < 4 && !ct.IsCancellationRequested
                                                  && method != HttpMethod.Post && method != HttpMethod.Patch)
            {
                Logger.Log($"شبكة فشلت ({relativeUrl}) محاولة {attempt}: {ex.Message}، إعادة المحاولة");
                await Task.Delay(BackoffDelay(null, attempt), ct);
                continue;
            }

            // On the first 401 the response is dropped, the token is force-refreshed and the loop
            // goes round again without any delay.
            if (resp.StatusCode == HttpStatusCode.Unauthorized && !refreshedFor401)
            {
                refreshedFor401 = true;
                // Disposed here because the response is abandoned and never reaches the caller.
                resp.Dispose();
                await _session.ForceRefreshAccessTokenAsync(ct);
                continue;
            }

            // Retries 429 and server errors within the limit of 4 attempts.
            if (ShouldRetry(resp.StatusCode, method, attempt, 4))
            {
                // Waits for Retry-After when the server sends it, otherwise the exponential step
                // for this attempt.
                var wait = BackoffDelay(resp, attempt);
                Logger.Log($"حد/خطأ خادم {(int)resp.StatusCode} على {relativeUrl}، انتظار {wait.TotalSeconds:0.#}ث (محاولة {attempt}/4)");
                resp.Dispose();
                await Task.Delay(wait, ct);
                continue;
            }

            // The caller owns the returned response, whatever its status, and disposes it; each
            // caller here uses a using declaration.
            return resp;
        }
    }

    /// <summary>429 يُعاد دائماً؛ أخطاء الخادم تُعاد إلا لطلبات POST/PATCH حتى لا يتكرر الإنشاء.</summary>
    internal static bool ShouldRetry(HttpStatusCode status, HttpMethod method, int attempt, int maxAttempts)
    {
        // Attempt 4 of 4 is never retried, whatever the status.
        if (attempt >= maxAttempts) return false;
        // 429 is retried for every method, POST and PATCH included.
        if (status == HttpStatusCode.TooManyRequests) return true;
        // Other 4xx codes and all 2xx or 3xx codes are returned as they are.
        if ((int)status < 500) return false;
        // A 5xx is retried only for methods other than POST and PATCH.
        return method != HttpMethod.Post && method != HttpMethod.Patch;
    }

    /// <summary>مدة الانتظار: Retry-After إن وُجد (بحد أقصى MaxRetryWait)، وإلا 1، 2، 4، 8 ثوانٍ.</summary>
    internal static TimeSpan BackoffDelay(HttpResponseMessage? resp, int attempt)
    {
        // Keeps any wait at or below MaxRetryWait, which is 30 s.
        static TimeSpan Cap(TimeSpan t) => t > MaxRetryWait ? MaxRetryWait : t;

        var retryAfter = resp?.Headers.RetryAfter;
        // A positive Retry-After delta is used as given but capped: 120 s becomes 30 s.
        if (retryAfter?.Delta is TimeSpan delta && delta > TimeSpan.Zero) return Cap(delta);
        if (retryAfter?.Date is DateTimeOffset date)
        {
            // A Retry-After date counts only when it lies in the future; it is measured against
            // local now.
            var wait = date - DateTimeOffset.Now;
            if (wait > TimeSpan.Zero) return Cap(wait);
        }
        // Otherwise 2^(attempt−1) seconds capped at 8: attempts 1 to 5 wait 1, 2, 4, 8 and 8 s.
        return TimeSpan.FromSeconds(Math.Min(8, Math.Pow(2, attempt - 1)));
    }

    /// <summary>قراءة Json بلا رمي — null لو الجسم فارغ أو غير صالح.</summary>
    private static async Task<JsonNode?> TryReadJsonAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        try
        {
            // The status is not checked here; the caller decides what a failure means.
            var text = await resp.Content.ReadAsStringAsync(ct);
            // An empty body, invalid JSON or a read error all give null.
            return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
        }
        catch { return null; }
    }

    /// <summary>قراءة Json؛ عند فشل الطلب يرمي StoreApiException برسالة سلة إن وُجدت.</summary>
    private static async Task<JsonNode?> ReadJsonAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        // The body is read before the status is checked so that the error message can come from
        // it.
        var text = await resp.Content.ReadAsStringAsync(ct);
        JsonNode? root = null;
        if (!string.IsNullOrWhiteSpace(text))
        {
            // Invalid JSON leaves root null instead of throwing a parse error.
            try { root = JsonNode.Parse(text); }
            catch { /* جسم غير صالح يُعامل كفارغ */ }
        }
        if (!resp.IsSuccessStatusCode)
        {
            string? message = null;
            try { message = ExtractError(root); }
            catch { /* تُستخدم الرسالة العامة */ }
            // The exception carries the numeric status and Salla's message, or a generic text
            // naming the code.
            throw new StoreApiException((int)resp.StatusCode, message ?? $"خطأ من سلة (HTTP {(int)resp.StatusCode}).");
        }
        // A successful reply with an empty or invalid body returns null, which callers read as
        // missing data.
        return root;
    }

    /// <summary>رسالة الخطأ من رد سلة: error نصاً، أو error.message مع أخطاء الحقول، أو message في الجذر.</summary>
    internal static string? ExtractError(JsonNode? node)
    {
        // Tried in order: error as plain text, error.message with field errors, error.message
        // alone, then a top-level message.
        if (node == null) return null;
        var error = Prop(node, "error");
        if (error != null)
        {
            // A string error is returned directly. A blank one falls through to the later checks.
            if (error is JsonValue)
            {
                var text = Str(error);
                if (text.Length > 0) return text;
            }
            var message = Str(Prop(error, "message"));
            // Field errors add one bullet line each under the message, or under a generic
            // validation heading when there is no message. {error:{message:"M",
            // fields:{name:["a","b"]}}} gives "M\n• a · b".
            if (Prop(error, "fields") is JsonObject fields && fields.Count > 0)
            {
                var sb = new StringBuilder(message.Length > 0 ? message : "خطأ تحقّق:");
                foreach (var kv in fields) sb.Append("\n• ").Append(FlattenField(kv.Value));
                return sb.ToString();
            }
            if (message.Length > 0) return message;
        }
        // The last resort is a top-level message. null tells ReadJsonAsync to use its generic
        // text.
        var top = Str(Prop(node, "message"));
        return top.Length > 0 ? top : null;
    }

    /// <summary>
    /// Array values are joined with " · " with empty entries dropped; a scalar becomes its text.
    /// </summary>
    private static string FlattenField(JsonNode? v)
        => v is JsonArray arr ? string.Join(" · ", arr.Select(Str).Where(t => t.Length > 0)) : Str(v);
}
