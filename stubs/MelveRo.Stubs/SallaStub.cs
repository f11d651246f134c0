// Stand-in for Salla: the Admin API (https://api.salla.dev/admin/v2/) and the OAuth token endpoint
// (https://accounts.salla.sa/oauth2/token). In-memory store; answers in Salla's JSON shape
// (numeric ids, {amount,currency} money, pagination, {date:…} objects, error{message,fields}).
using System.Text.Json.Nodes;
using static MelveRo.Stubs.StubServer;

namespace MelveRo.Stubs;

public sealed class SallaStub
{
    private readonly object _gate = new();
    private readonly HashSet<string> _accessTokens = new();
    private readonly HashSet<string> _refreshTokens = new();
    private readonly Dictionary<long, JsonObject> _products = new();
    private readonly Dictionary<long, JsonObject> _categories = new();
    private readonly Dictionary<long, JsonObject> _variants = new();
    private readonly Dictionary<long, byte[]> _imageBytes = new();
    private long _nextId = 1000;

    public JsonObject Store { get; } = new()
    {
        ["id"] = 734211L, ["name"] = "متجر التجربة", ["domain"] = "https://demo-store.salla.example",
        ["currency"] = "SAR", ["licenses"] = new JsonObject { ["tax_number"] = "300000000000003" },
    };

    private readonly Dictionary<long, JsonObject> _orders = new();
    private readonly List<JsonObject> _transactions = new();
    private readonly List<JsonObject> _feedbacks = new();
    private readonly List<JsonObject> _carts = new();
    private readonly List<JsonObject> _shipments = new();
    private readonly Dictionary<long, JsonObject> _replies = new();
    private JsonObject _seo = new() { ["title"] = "", ["description"] = "", ["keywords"] = "" };

    private static readonly (long Id, string Slug, string Name)[] Statuses =
    {
        (1, "under_review", "بإنتظار المراجعة"), (2, "in_progress", "قيد التنفيذ"), (3, "completed", "تم التنفيذ"),
        (4, "delivering", "جاري التوصيل"), (5, "delivered", "تم التوصيل"), (6, "canceled", "ملغي"), (7, "restored", "مسترجع"),
    };

    public List<JsonObject> Branches { get; } = new()
    {
        new() { ["id"] = 11L, ["name"] = "الفرع الرئيسي", ["is_default"] = true },
        new() { ["id"] = 12L, ["name"] = "فرع جدة", ["is_default"] = false },
    };

    public List<JsonObject> Customers { get; } = new()
    {
        new() { ["id"] = 501L, ["first_name"] = "عميل", ["last_name"] = "الكاشير", ["mobile"] = "500000001", ["mobile_code"] = "+966", ["city"] = "الرياض" },
        new() { ["id"] = 502L, ["first_name"] = "نورة", ["last_name"] = "العتيبي", ["mobile"] = "555123456", ["mobile_code"] = "+966", ["city"] = "جدة" },
    };

    public List<JsonObject> Coupons { get; } = new()
    {
        new() { ["id"] = 71L, ["code"] = "WELCOME10", ["name"] = "خصم الترحيب", ["status"] = "active", ["type"] = "percentage", ["amount"] = new JsonObject { ["amount"] = 10, ["currency"] = "SAR" } },
    };

    public SallaStub()
    {
        var now = DateTime.UtcNow;
        string D(int minutesAgo) => now.AddMinutes(-minutesAgo).ToString("yyyy-MM-dd HH:mm:ss.000000");
        _feedbacks.Add(new JsonObject
        {
            ["id"] = 801L, ["type"] = "rating", ["rating"] = 2, ["content"] = "المقاس أصغر من المتوقع", ["is_published"] = true,
            ["customer"] = new JsonObject { ["name"] = "ريم الدوسري" }, ["product"] = new JsonObject { ["id"] = 0L, ["name"] = "عباية كريب" },
            ["reply"] = null, ["created_at"] = D(140),   // Salla sends dates as {date:…} or as plain text
        });
        _feedbacks.Add(new JsonObject
        {
            ["id"] = 802L, ["type"] = "ask", ["rating"] = 0, ["content"] = "هل يوجد توصيل لأبها؟", ["is_published"] = false,
            ["customer"] = new JsonObject { ["first_name"] = "فهد", ["last_name"] = "القحطاني" }, ["product"] = null,
            ["reply"] = null, ["created_at"] = new JsonObject { ["date"] = D(300) },
        });
        _carts.Add(new JsonObject
        {
            ["id"] = 901L, ["customer"] = new JsonObject { ["id"] = 502L, ["name"] = "نورة العتيبي", ["mobile"] = "+966555123456", ["email"] = "noura@example.com", ["city"] = "جدة" },
            ["total"] = new JsonObject { ["amount"] = 487.5, ["currency"] = "SAR" }, ["total_discount"] = new JsonObject { ["amount"] = 0 },
            ["items"] = new JsonArray(new JsonObject { ["quantity"] = 2 }, new JsonObject { ["quantity"] = 1 }),
            ["age_in_minutes"] = 47, ["checkout_url"] = "https://demo-store.salla.example/checkout/901",
            ["coupon"] = null, ["created_at"] = new JsonObject { ["date"] = D(47) },
        });
        _carts.Add(new JsonObject
        {
            ["id"] = 902L, ["customer"] = new JsonObject { ["id"] = 0L, ["name"] = "", ["mobile"] = "", ["email"] = "", ["city"] = "" },
            ["total"] = new JsonObject { ["amount"] = 120, ["currency"] = "SAR" }, ["total_discount"] = new JsonObject { ["amount"] = 0 },
            ["items"] = new JsonArray(new JsonObject { ["quantity"] = 1 }), ["age_in_minutes"] = 3000, ["checkout_url"] = "",
            ["coupon"] = null, ["created_at"] = D(3000),
        });
        JsonObject Ship(long id, string status, string type, string tracking, string link) => new()
        {
            ["id"] = id, ["shipping_number"] = "SH" + id, ["tracking_number"] = tracking, ["tracking_link"] = link,
            ["status"] = status, ["translated_status"] = status, ["courier_name"] = "سمسا", ["type"] = type, ["payment_method"] = "cod",
            ["is_international"] = false, ["total"] = new JsonObject { ["amount"] = 25, ["currency"] = "SAR" },
            ["ship_from"] = new JsonObject { ["city"] = "الرياض", ["country"] = "السعودية" }, ["ship_to"] = new JsonObject { ["city"] = "جدة", ["country"] = "السعودية" },
            ["packages"] = new JsonArray(new JsonObject()),
        };
        _shipments.Add(Ship(1101, "in_transit", "shipment", "SMSA7719840321", "https://track.smsa.example/SMSA7719840321"));
        _shipments.Add(Ship(1102, "delivered", "shipment", "SMSA7719840322", "https://track.smsa.example/SMSA7719840322"));
        _shipments.Add(Ship(1103, "created", "return", "SMSA7719840323", ""));
        _shipments[^1]["ship_to"] = new JsonObject { ["city"] = new JsonObject { ["name"] = "أبها" }, ["country"] = new JsonObject { ["name"] = "السعودية" } };
    }

    /// <summary>The orders created so far (a copy).</summary>
    public List<JsonObject> Orders { get { lock (_gate) return _orders.Values.Select(o => (JsonObject)o.DeepClone()).ToList(); } }

    /// <summary>Ends every issued access token, as Salla does when a token expires early.</summary>
    public void RevokeAccessTokens() { lock (_gate) _accessTokens.Clear(); }

    private long NextId() => ++_nextId;

    public void Map(WebApplication app)
    {
        app.MapPost("/oauth2/token", Token);
        var api = app.MapGroup("/admin/v2").AddEndpointFilter(async (ctx, next) =>
        {
            var auth = ctx.HttpContext.Request.Headers.Authorization.ToString();
            bool ok;
            lock (_gate) ok = auth.StartsWith("Bearer ") && _accessTokens.Contains(auth[7..]);
            return ok ? await next(ctx) : Error(401, "Unauthorized", "التوكن غير صالح أو منتهي.");
        });

        api.MapGet("/store/info", () => Json(new JsonObject { ["status"] = 200, ["success"] = true, ["data"] = Store.DeepClone() }));

        // ---- products ----
        api.MapGet("/products", (HttpRequest r) => ListProducts(r));
        api.MapGet("/products/{id:long}", (long id, HttpRequest r) => WithProduct(id, p =>
        {
            var o = (JsonObject)p.DeepClone();
            if (r.Headers.AcceptLanguage.ToString().StartsWith("en") && p["translations"]?["en"] is JsonObject en)
                foreach (var (k, v) in en) o[k] = v?.DeepClone();
            return Data(o);
        }));
        api.MapPost("/products", async (HttpRequest r) => CreateProduct(await BodyAsync(r)));
        api.MapPut("/products/{id:long}", async (long id, HttpRequest r) => UpdateProduct(id, await BodyAsync(r)));
        api.MapDelete("/products/{id:long}", (long id) => Delete(_products, id, "المنتج غير موجود."));
        api.MapPost("/products/{id:long}/images", async (long id, HttpRequest r) => await AddImage(id, r));
        api.MapPost("/products/images/{imageId:long}", async (long imageId, HttpRequest r) => UpdateImage(imageId, await BodyAsync(r)));
        api.MapDelete("/products/images/{imageId:long}", (long imageId) => DeleteImage(imageId));
        app.MapGet("/stub-images/{imageId:long}", (long imageId) =>
        {
            lock (_gate)
                return _imageBytes.TryGetValue(imageId, out var b) ? Results.Bytes(b, "image/jpeg") : Results.NotFound();
        });
        api.MapPost("/products/{id:long}/options", async (long id, HttpRequest r) => AddOption(id, await BodyAsync(r)));
        api.MapGet("/products/{id:long}/variants", (long id) => WithProduct(id, p =>
        {
            var list = new JsonArray();
            lock (_gate)
                foreach (var v in _variants.Values.Where(v => (long)v["product_id"]! == id)) list.Add(v.DeepClone());
            return Data(list);
        }));
        api.MapPut("/products/variants/{id:long}", async (long id, HttpRequest r) => UpdateVariant(id, await BodyAsync(r)));

        // ---- orders ----
        api.MapGet("/orders", (HttpRequest r) =>
        {
            var status = long.TryParse(r.Query["status"], out var st) ? st : (long?)null;
            var keyword = r.Query["keyword"].ToString().Trim();
            lock (_gate)
                return Page(r, _orders.Values.OrderByDescending(o => (long)o["id"]!)
                    .Where(o => status == null || (long)o["status"]!["id"]! == status)
                    .Where(o => keyword.Length == 0 || o["reference_id"]!.ToString() == keyword || o["id"]!.ToString() == keyword
                                || Flat(o["customer"]!).Contains(keyword))
                    .Select(o => (JsonNode)o).ToList());
        });
        api.MapGet("/orders/statuses", () => Data(new JsonArray(Statuses.Select(x => (JsonNode)Status(x.Id)).ToArray())));
        api.MapGet("/orders/{id:long}", (long id) => { lock (_gate) return _orders.TryGetValue(id, out var o) ? Data(o.DeepClone()) : Error(404, "not_found", "الطلب غير موجود."); });
        api.MapGet("/orders/items", (long order_id) => { lock (_gate) return _orders.TryGetValue(order_id, out var o) ? Data(o["items"]!.DeepClone()) : Error(404, "not_found", "الطلب غير موجود."); });
        api.MapPost("/orders/{id:long}/status", async (long id, HttpRequest r) =>
        {
            var statusId = (await BodyAsync(r))["status_id"]?.GetValue<long>() ?? 0;
            lock (_gate)
            {
                if (!_orders.TryGetValue(id, out var o)) return Error(404, "not_found", "الطلب غير موجود.");
                if (Statuses.All(x => x.Id != statusId)) return Error(422, "error", "alert.invalid_fields", new JsonObject { ["status_id"] = new JsonArray("حالة غير معروفة.") });
                o["status"] = Status(statusId);
                return Data(o.DeepClone());
            }
        });
        api.MapPost("/orders", async (HttpRequest r) => CreateOrder(await BodyAsync(r)));
        api.MapGet("/branches", () => { lock (_gate) return Data(new JsonArray(Branches.Select(b => (JsonNode)b.DeepClone()).ToArray())); });
        api.MapGet("/coupons", () => { lock (_gate) return Data(new JsonArray(Coupons.Select(c => (JsonNode)c.DeepClone()).ToArray())); });
        api.MapGet("/customers", (HttpRequest r) =>
        {
            var keyword = r.Query["keyword"].ToString().Trim();
            lock (_gate) return Page(r, Customers.Where(c => keyword.Length == 0 || Flat(c).Contains(keyword)).Select(c => (JsonNode)c).ToList());
        });
        api.MapGet("/transactions", (HttpRequest r) =>
        {
            var status = r.Query["status"].ToString();
            string from = r.Query["from_date"].ToString(), to = r.Query["to_date"].ToString();
            bool InRange(JsonObject t) => t["created_at"]!.ToString()[..10] is var day
                                          && (from.Length == 0 || string.CompareOrdinal(day, from) >= 0) && (to.Length == 0 || string.CompareOrdinal(day, to) <= 0);
            lock (_gate) return Page(r, _transactions.Where(t => (status.Length == 0 || t["status"]!["slug"]!.ToString() == status) && InRange(t)).Reverse().Select(t => (JsonNode)t).ToList());
        });
        api.MapGet("/shipments", (HttpRequest r) =>
        {
            var status = r.Query["status"].ToString();
            var type = r.Query["shipment_type"].ToString();
            lock (_gate) return Page(r, _shipments.Where(x => (status.Length == 0 || x["status"]!.ToString() == status)
                                                          && (type.Length == 0 || x["type"]!.ToString() == type)).Select(x => (JsonNode)x).ToList());
        });
        api.MapGet("/carts/abandoned", (HttpRequest r) =>
        {
            var keyword = r.Query["keyword"].ToString().Trim();
            lock (_gate) return Page(r, _carts.Where(c => keyword.Length == 0 || Flat(c["customer"]!).Contains(keyword)).Select(c => (JsonNode)c).ToList());
        });

        // ---- feedbacks ----
        api.MapGet("/feedbacks", (HttpRequest r) =>
        {
            var type = r.Query["type"].ToString();
            var keyword = r.Query["keyword"].ToString();
            var reply = r.Query["reply"].ToString();
            var publish = r.Query["publish"].ToString();
            var stars = r.Query["stars[]"].Select(x => int.Parse(x!)).ToList();
            lock (_gate)
                return Page(r, _feedbacks
                    .Where(f => type.Length == 0 || f["type"]!.ToString() == type)
                    .Where(f => keyword.Length == 0 || f["content"]!.ToString().Contains(keyword))
                    .Where(f => reply.Length == 0 || (f["reply"] != null) == (reply == "true"))
                    .Where(f => publish.Length == 0 || f["is_published"]!.GetValue<bool>() == (publish == "true"))
                    .Where(f => stars.Count == 0 || stars.Contains(f["rating"]!.GetValue<int>()))
                    .Select(f => (JsonNode)f).ToList());
        });
        api.MapPut("/feedbacks/{id:long}", async (long id, HttpRequest r) =>
        {
            var b = await BodyAsync(r);
            lock (_gate)
            {
                if (_feedbacks.FirstOrDefault(f => (long)f["id"]! == id) is not { } f) return Error(404, "not_found", "التقييم غير موجود.");
                if (b["is_published"] is JsonValue pub) f["is_published"] = pub.GetValue<bool>();
                return Data(f.DeepClone());
            }
        });
        api.MapPost("/feedbacks/{id:long}/reply", async (long id, HttpRequest r) => AddReply(id, await BodyAsync(r)));
        api.MapPut("/feedbacks/reply/{replyId:long}", async (long replyId, HttpRequest r) =>
        {
            var content = (await BodyAsync(r))["content"]?.ToString() ?? "";
            lock (_gate)
            {
                if (!_replies.TryGetValue(replyId, out var reply)) return Error(404, "not_found", "الرد غير موجود.");
                if (content.Trim().Length == 0) return Error(422, "error", "الرد فاضي.");
                reply["content"] = content;
                return Data(reply.DeepClone());
            }
        });

        // ---- brands, tags, SEO, exports ----
        api.MapGet("/brands", () => Data(new JsonArray(new JsonObject { ["id"] = 31L, ["name"] = "رَونق" }, new JsonObject { ["id"] = 32L, ["name"] = "عود الشرق" })));
        api.MapGet("/products/tags", () => Data(new JsonArray(new JsonObject { ["id"] = 41L, ["name"] = "جديد" }, new JsonObject { ["id"] = 42L, ["name"] = "الأكثر مبيعًا" })));
        api.MapGet("/seo", () => { lock (_gate) return Data(_seo.DeepClone()); });
        api.MapPut("/seo", async (HttpRequest r) =>
        {
            var b = await BodyAsync(r);
            var m = b["metadata"] as JsonObject ?? b;
            if (m["title"] is null) return Error(422, "error", "alert.invalid_fields", new JsonObject { ["title"] = new JsonArray("العنوان مطلوب.") });
            lock (_gate) _seo = new JsonObject { ["title"] = m["title"]!.ToString(), ["description"] = m["description"]?.ToString() ?? "", ["keywords"] = m["keywords"]?.ToString() ?? "" };
            return Data(_seo.DeepClone());
        });
        api.MapPost("/exports/products", async (HttpRequest r) =>
        {
            var type = (await BodyAsync(r))["type"]?.ToString() ?? "";
            return type.Length == 0 ? Error(422, "error", "نوع التصدير مطلوب.")
                : Data(new JsonObject { ["message"] = $"جاري تجهيز ملف «{type}» وسيصل إلى بريد صاحب المتجر." });
        });

        // ---- categories ----
        api.MapGet("/categories", (HttpRequest r) => Page(r, Categories(null).Select(c => Render(c, deep: true))));
        api.MapGet("/categories/{id:long}/children", (long id, HttpRequest r) => Page(r, Categories(id).Select(c => Render(c, deep: true))));
        api.MapGet("/categories/{id:long}", (long id, HttpRequest r) => GetCategory(id, r));
        api.MapPost("/categories", async (HttpRequest r) => SaveCategory(null, await BodyAsync(r)));
        api.MapPut("/categories/{id:long}", async (long id, HttpRequest r) => SaveCategory(id, await BodyAsync(r)));
        api.MapDelete("/categories/{id:long}", (long id) => DeleteCategory(id));
    }

    // ---------- OAuth ----------

    private async Task<IResult> Token(HttpRequest r)
    {
        var form = await r.ReadFormAsync();
        var grant = form["grant_type"].ToString();
        lock (_gate)
        {
            if (grant == "authorization_code" && form["code"].ToString().Length > 0) { }
            else if (grant == "refresh_token" && _refreshTokens.Remove(form["refresh_token"].ToString())) { }
            else return Json(new JsonObject { ["error"] = "invalid_grant", ["error_description"] = "The refresh token or code is invalid." }, 400);
            var access = "sa-" + Guid.NewGuid().ToString("N");
            var refresh = "sr-" + Guid.NewGuid().ToString("N");
            _accessTokens.Add(access);
            _refreshTokens.Add(refresh);
            return Json(new JsonObject
            {
                ["access_token"] = access, ["refresh_token"] = refresh, ["expires_in"] = 1209600,
                ["token_type"] = "bearer", ["scope"] = "offline_access",
            });
        }
    }

    // ---------- shared ----------

    internal static IResult Error(int status, string code, string message, JsonObject? fields = null)
    {
        var error = new JsonObject { ["code"] = code, ["message"] = message };
        if (fields != null) error["fields"] = fields;
        return Json(new JsonObject { ["status"] = status, ["success"] = false, ["error"] = error }, status);
    }

    private static IResult Data(JsonNode data) => Json(new JsonObject { ["status"] = 200, ["success"] = true, ["data"] = data });

    private static IResult Page(HttpRequest r, IEnumerable<JsonNode> all)
    {
        var list = all.ToList();
        int page = Math.Max(1, int.TryParse(r.Query["page"], out var p) ? p : 1);
        int per = Math.Clamp(int.TryParse(r.Query["per_page"], out var pp) ? pp : 15, 1, 100);
        var items = new JsonArray(list.Skip((page - 1) * per).Take(per).Select(n => n.DeepClone()).ToArray());
        return Json(new JsonObject
        {
            ["status"] = 200, ["success"] = true, ["data"] = items,
            ["pagination"] = new JsonObject
            {
                ["count"] = items.Count, ["total"] = list.Count, ["perPage"] = per,
                ["currentPage"] = page, ["totalPages"] = Math.Max(1, (list.Count + per - 1) / per),
            },
        });
    }

    private IResult Delete(Dictionary<long, JsonObject> set, long id, string notFound)
    {
        lock (_gate)
            return set.Remove(id) ? Json(new JsonObject { ["status"] = 200, ["success"] = true, ["data"] = new JsonObject { ["message"] = "تم الحذف" } })
                                  : Error(404, "not_found", notFound);
    }

    private static string Text(JsonNode? n) => n?.ToString() ?? "";
    private static bool IsNumber(JsonNode? n) => n is JsonValue v && v.TryGetValue<double>(out _);
    private static JsonObject Money(double amount, string currency = "SAR") => new() { ["amount"] = amount, ["currency"] = currency };

    // ---------- products ----------

    private IResult WithProduct(long id, Func<JsonObject, IResult> f)
    {
        lock (_gate) return _products.TryGetValue(id, out var p) ? f(p) : Error(404, "not_found", "المنتج غير موجود.");
    }

    private IResult ListProducts(HttpRequest r)
    {
        var keyword = r.Query["keyword"].ToString().Trim();
        var status = r.Query["status"].ToString();
        long? category = long.TryParse(r.Query["category"], out var c) ? c : null;
        List<JsonNode> list;
        lock (_gate)
            list = _products.Values
                .Where(p => keyword.Length == 0 || Text(p["name"]).Contains(keyword, StringComparison.OrdinalIgnoreCase)
                                                || Text(p["sku"]).Contains(keyword, StringComparison.OrdinalIgnoreCase))
                .Where(p => status.Length == 0 || Text(p["status"]) == status)
                .Where(p => category == null || ((JsonArray)p["categories"]!).Any(x => (long)x!["id"]! == category))
                .OrderByDescending(p => (long)p["id"]!)
                .Select(p => (JsonNode)p).ToList();
        return Page(r, list);
    }

    private IResult CreateProduct(JsonObject body)
    {
        var fields = new JsonObject();
        if (Text(body["name"]).Trim().Length == 0) fields["name"] = new JsonArray("حقل اسم المنتج مطلوب.");
        if (!IsNumber(body["price"])) fields["price"] = new JsonArray("حقل السعر مطلوب ويجب أن يكون رقمًا.");
        if (fields.Count > 0) return Error(422, "error", "alert.invalid_fields", fields);
        lock (_gate)
        {
            var id = NextId();
            var p = new JsonObject
            {
                ["id"] = id, ["name"] = "", ["description"] = "", ["subtitle"] = "", ["sku"] = "", ["mpn"] = "", ["gtin"] = "",
                ["type"] = Text(body["product_type"]), ["status"] = "sale", ["quantity"] = 0d, ["unlimited_quantity"] = false,
                ["price"] = Money(0), ["sale_price"] = Money(0), ["cost_price"] = 0, ["weight"] = 0, ["weight_type"] = "kg",
                ["require_shipping"] = true, ["metadata_title"] = "", ["metadata_description"] = "", ["metadata_url"] = "",
                ["categories"] = new JsonArray(), ["tags"] = new JsonArray(), ["images"] = new JsonArray(),
                ["options"] = new JsonArray(), ["urls"] = new JsonObject { ["customer"] = $"https://demo-store.salla.example/p{id}" },
            };
            _products[id] = p;
            var err = Apply(p, body);
            if (err != null) { _products.Remove(id); return err; }
            return Data(p.DeepClone());
        }
    }

    private IResult UpdateProduct(long id, JsonObject body)
    {
        lock (_gate)
        {
            if (!_products.TryGetValue(id, out var p)) return Error(404, "not_found", "المنتج غير موجود.");
            if (body.Count == 0) return Error(422, "error", "Missing request body");
            return Apply(p, body) ?? Data(p.DeepClone());
        }
    }

    /// <summary>Writes the request's fields onto the stored product; null when valid.</summary>
    private IResult? Apply(JsonObject p, JsonObject body)
    {
        foreach (var (key, value) in body)
        {
            switch (key)
            {
                case "price" or "sale_price":
                    if (!IsNumber(value)) return Error(422, "error", "alert.invalid_fields", new JsonObject { [key] = new JsonArray("يجب أن يكون رقمًا.") });
                    p[key] = Money(value!.GetValue<double>());
                    break;
                case "status":
                    if (Text(value) is not ("sale" or "hidden" or "out"))
                        return Error(422, "error", "alert.invalid_fields", new JsonObject { ["status"] = new JsonArray("حالة غير معروفة.") });
                    p["status"] = Text(value);
                    break;
                case "categories":
                    var cats = new JsonArray();
                    foreach (var c in (value as JsonArray) ?? new JsonArray())
                    {
                        var cid = c!.GetValue<long>();
                        if (!_categories.TryGetValue(cid, out var cat))
                            return Error(422, "error", "alert.invalid_fields", new JsonObject { ["categories"] = new JsonArray($"التصنيف {cid} غير موجود.") });
                        cats.Add(new JsonObject { ["id"] = cid, ["name"] = Text(cat["name"]) });
                    }
                    p["categories"] = cats;
                    break;
                case "brand_id":
                    p["brand"] = value == null ? null : new JsonObject { ["id"] = value.DeepClone() };
                    break;
                case "product_type":
                    p["type"] = value?.DeepClone();
                    break;
                case "translations":
                    p["translations"] = value?.DeepClone();
                    break;
                default:
                    p[key] = value?.DeepClone();
                    break;
            }
        }
        return null;
    }

    private async Task<IResult> AddImage(long productId, HttpRequest r)
    {
        string url;
        bool main;
        byte[]? bytes = null;
        if (r.HasFormContentType)
        {
            var form = await r.ReadFormAsync();
            var file = form.Files["photo"];
            if (file == null || file.Length == 0) return Error(422, "error", "alert.invalid_fields", new JsonObject { ["photo"] = new JsonArray("الصورة مطلوبة.") });
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            bytes = ms.ToArray();
            main = form["main"] == "true";
            url = "";
        }
        else
        {
            var body = await BodyAsync(r);
            url = Text(body["original"]);
            if (!Uri.IsWellFormedUriString(url, UriKind.Absolute)) return Error(422, "error", "alert.invalid_fields", new JsonObject { ["original"] = new JsonArray("رابط الصورة غير صالح.") });
            main = body["main"]?.GetValue<bool>() == true;
        }
        lock (_gate)
        {
            if (!_products.TryGetValue(productId, out var p)) return Error(404, "not_found", "المنتج غير موجود.");
            var id = NextId();
            if (bytes != null) { _imageBytes[id] = bytes; url = $"{r.Scheme}://{r.Host}/stub-images/{id}"; }
            var images = (JsonArray)p["images"]!;
            if (main || images.Count == 0)
                foreach (var i in images) i!["main"] = false;
            var img = new JsonObject { ["id"] = id, ["url"] = url, ["main"] = main || images.Count == 0, ["sort"] = images.Count };
            images.Add(img);
            return Data(img.DeepClone());
        }
    }

    private (JsonObject Product, JsonObject Image)? FindImage(long imageId)
    {
        foreach (var p in _products.Values)
            foreach (var i in (JsonArray)p["images"]!)
                if ((long)i!["id"]! == imageId) return (p, (JsonObject)i);
        return null;
    }

    private IResult UpdateImage(long imageId, JsonObject body)
    {
        lock (_gate)
        {
            if (FindImage(imageId) is not var (p, img)) return Error(404, "not_found", "الصورة غير موجودة.");
            var images = (JsonArray)p["images"]!;
            if (body["main"]?.GetValue<bool>() == true)
                foreach (var i in images) i!["main"] = ReferenceEquals(i, img);
            if (body["sort"] is JsonValue sort)
            {
                images.Remove(img);
                images.Insert(Math.Clamp(sort.GetValue<int>(), 0, images.Count), img);
                for (int k = 0; k < images.Count; k++) images[k]!["sort"] = k;
            }
            return Data(img.DeepClone());
        }
    }

    private IResult DeleteImage(long imageId)
    {
        lock (_gate)
        {
            if (FindImage(imageId) is not var (p, img)) return Error(404, "not_found", "الصورة غير موجودة.");
            var images = (JsonArray)p["images"]!;
            images.Remove(img);
            _imageBytes.Remove(imageId);
            if (img["main"]!.GetValue<bool>() && images.Count > 0) images[0]!["main"] = true;
            return Data(new JsonObject { ["message"] = "تم الحذف" });
        }
    }

    /// <summary>Adds an option with its values and rebuilds the product's variants from every option's values.</summary>
    private IResult AddOption(long productId, JsonObject body)
    {
        var values = (body["values"] as JsonArray)?.Select(v => Text(v?["name"]).Trim()).Where(v => v.Length > 0).ToList() ?? new();
        if (Text(body["name"]).Trim().Length == 0 || values.Count == 0)
            return Error(422, "error", "alert.invalid_fields", new JsonObject { ["values"] = new JsonArray("اسم الخيار وقيمه مطلوبة.") });
        lock (_gate)
        {
            if (!_products.TryGetValue(productId, out var p)) return Error(404, "not_found", "المنتج غير موجود.");
            var option = new JsonObject
            {
                ["id"] = NextId(), ["name"] = Text(body["name"]), ["type"] = Text(body["type"]), ["purpose"] = "variants",
                ["values"] = new JsonArray(values.Select(v => (JsonNode)new JsonObject { ["id"] = NextId(), ["name"] = v }).ToArray()),
            };
            ((JsonArray)p["options"]!).Add(option);
            foreach (var old in _variants.Where(v => (long)v.Value["product_id"]! == productId).Select(v => v.Key).ToList())
                _variants.Remove(old);
            IEnumerable<List<long>> combos = new[] { new List<long>() };
            foreach (var o in (JsonArray)p["options"]!)
                combos = combos.SelectMany(c => ((JsonArray)o!["values"]!).Select(v => c.Append((long)v!["id"]!).ToList())).ToList();
            foreach (var combo in combos)
            {
                var vid = NextId();
                _variants[vid] = new JsonObject
                {
                    ["id"] = vid, ["product_id"] = productId, ["sku"] = "", ["barcode"] = "", ["stock_quantity"] = 0d,
                    ["unlimited_quantity"] = false, ["price"] = p["price"]!.DeepClone(),
                    ["related_option_values"] = new JsonArray(combo.Select(x => (JsonNode)x).ToArray()),
                };
            }
            return Data(option.DeepClone());
        }
    }

    private IResult UpdateVariant(long id, JsonObject body)
    {
        lock (_gate)
        {
            if (!_variants.TryGetValue(id, out var v)) return Error(404, "not_found", "النسخة غير موجودة.");
            if (body["price"] != null) { if (!IsNumber(body["price"])) return Error(422, "error", "السعر يجب أن يكون رقمًا."); v["price"] = Money(body["price"]!.GetValue<double>()); }
            if (body["quantity"] != null) v["stock_quantity"] = body["quantity"]!.DeepClone();
            if (body["sku"] != null) v["sku"] = Text(body["sku"]);
            return Data(v.DeepClone());
        }
    }

    // ---------- orders ----------

    private static JsonObject Status(long id)
    {
        var s = Statuses.First(x => x.Id == id);
        return new JsonObject { ["id"] = s.Id, ["name"] = s.Name, ["slug"] = s.Slug };
    }

    /// <summary>POS order: the customer and products must exist, options must name a variant, stock must cover the
    /// quantities; a product that needs shipping is refused (fields.products) unless it is picked up at a branch.</summary>
    private IResult CreateOrder(JsonObject b)
    {
        lock (_gate)
        {
            var customerId = b["customer"]?["id"]?.GetValue<long>() ?? 0;
            var customer = Customers.FirstOrDefault(c => (long)c["id"]! == customerId);
            if (customer == null) return Error(422, "error", "alert.invalid_fields", new JsonObject { ["customer"] = new JsonArray("العميل غير موجود.") });
            var pickup = b["delivery_method"]?.ToString() == "pickup";
            var branchId = b["branch_id"]?.GetValue<long>() ?? 0;
            var branch = Branches.FirstOrDefault(x => (long)x["id"]! == branchId);
            if (pickup && branch == null) return Error(422, "error", "alert.invalid_fields", new JsonObject { ["branch_id"] = new JsonArray("الفرع غير موجود.") });

            var lines = new List<(JsonObject Product, JsonObject? Variant, double Qty)>();
            foreach (var line in (b["products"] as JsonArray) ?? new JsonArray())
            {
                var pid = line!["identifier"]!.GetValue<long>();
                var qty = line["quantity"]!.GetValue<double>();
                if (!_products.TryGetValue(pid, out var p) || qty <= 0)
                    return Error(422, "error", "alert.invalid_fields", new JsonObject { ["products"] = new JsonArray($"المنتج {pid} غير متاح.") });
                var values = ((line["options"] as JsonArray) ?? new JsonArray()).SelectMany(o => (JsonArray)o!["value"]!).Select(v => v!.GetValue<long>()).ToHashSet();
                JsonObject? variant = null;
                if (((JsonArray)p["options"]!).Count > 0)
                {
                    variant = _variants.Values.FirstOrDefault(v => (long)v["product_id"]! == pid
                        && ((JsonArray)v["related_option_values"]!).Select(x => x!.GetValue<long>()).ToHashSet().SetEquals(values));
                    if (variant == null) return Error(422, "error", "alert.invalid_fields", new JsonObject { ["products"] = new JsonArray($"اختر خيارات المنتج «{p["name"]}».") });
                }
                var unlimited = (variant ?? p)["unlimited_quantity"]?.GetValue<bool>() == true;
                var stock = variant?["stock_quantity"]!.GetValue<double>() ?? p["quantity"]!.GetValue<double>();
                if (!unlimited && stock < qty) return Error(422, "error", "alert.invalid_fields", new JsonObject { ["products"] = new JsonArray($"الكمية المتوفرة من «{p["name"]}» {stock}.") });
                lines.Add((p, variant, qty));
            }
            if (lines.Count == 0) return Error(422, "error", "alert.invalid_fields", new JsonObject { ["products"] = new JsonArray("الطلب بلا منتجات.") });
            if (!pickup && lines.Any(l => l.Product["require_shipping"]?.GetValue<bool>() != false))
                return Error(422, "error", "alert.invalid_fields", new JsonObject { ["products"] = new JsonArray("المنتجات تحتاج شحن؛ حدّد طريقة الشحن أو الاستلام من فرع.") });

            var coupon = Coupons.FirstOrDefault(c => c["code"]!.ToString() == b["coupon_code"]?.ToString());
            if (b["coupon_code"] != null && coupon == null) return Error(422, "error", "alert.invalid_fields", new JsonObject { ["coupon_code"] = new JsonArray("الكوبون غير صالح.") });

            double sub = 0;
            var items = new JsonArray();
            foreach (var (p, v, qty) in lines)
            {
                var sale = p["sale_price"]!["amount"]!.GetValue<double>();
                var price = v != null ? v["price"]!["amount"]!.GetValue<double>() : sale > 0 ? sale : p["price"]!["amount"]!.GetValue<double>();
                sub += price * qty;
                if (v != null) v["stock_quantity"] = v["stock_quantity"]!.GetValue<double>() - qty;
                else if (p["unlimited_quantity"]?.GetValue<bool>() != true) p["quantity"] = p["quantity"]!.GetValue<double>() - qty;
                items.Add(new JsonObject
                {
                    ["name"] = p["name"]!.ToString(), ["quantity"] = qty, ["sku"] = (v ?? p)["sku"]!.ToString(),
                    ["amounts"] = new JsonObject { ["price_without_tax"] = new JsonObject { ["amount"] = price } },
                });
            }
            var amount = coupon == null ? 0 : double.Parse(coupon["amount"]!["amount"]!.ToJsonString(), System.Globalization.CultureInfo.InvariantCulture);
            var discount = coupon == null ? 0 : coupon["type"]!.ToString() == "percentage" ? Math.Round(sub * amount / 100, 2) : Math.Min(sub, amount);
            var tax = Math.Round((sub - discount) * 0.15, 2);
            var total = sub - discount + tax;
            var id = NextId();
            var order = new JsonObject
            {
                ["id"] = id, ["reference_id"] = 20000 + id, ["status"] = Status(1),
                ["total"] = Money(total), ["payment_method"] = b["payment"]?["method"]?.ToString() ?? "cod",
                ["date"] = new JsonObject { ["date"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.000000") },
                ["customer"] = customer.DeepClone(), ["items"] = items,
                ["amounts"] = new JsonObject
                {
                    ["sub_total"] = Money(sub), ["shipping_cost"] = Money(0), ["discounts"] = Money(discount), ["cash_on_delivery"] = Money(0),
                    ["tax"] = new JsonObject { ["amount"] = Money(tax), ["percent"] = 15 }, ["total"] = Money(total),
                },
                ["branch"] = pickup ? new JsonObject { ["id"] = branchId, ["name"] = branch!["name"]!.ToString() } : null,
                ["receipt_image"] = "",
            };
            _orders[id] = order;
            _transactions.Add(new JsonObject
            {
                ["id"] = NextId(), ["references"] = new JsonObject { ["order_id"] = id, ["reference_id"] = 20000 + id },
                ["total"] = Money(total), ["status"] = new JsonObject { ["slug"] = "paid", ["name"] = "مدفوع" },
                ["payment_method"] = new JsonObject { ["name"] = "الدفع عند الاستلام", ["slug"] = "cod" }, ["card"] = new JsonObject { ["brand"] = "" },
                ["customer"] = new JsonObject { ["first_name"] = customer["first_name"]!.ToString(), ["last_name"] = customer["last_name"]!.ToString() },
                ["created_at"] = order["date"]!["date"]!.ToString(),
            });
            return Data(order.DeepClone());
        }
    }

    private IResult AddReply(long feedbackId, JsonObject b)
    {
        var content = b["content"]?.ToString() ?? "";
        lock (_gate)
        {
            if (_feedbacks.FirstOrDefault(f => (long)f["id"]! == feedbackId) is not { } f) return Error(404, "not_found", "التقييم غير موجود.");
            if (content.Trim().Length == 0) return Error(422, "error", "الرد فاضي.");
            if (f["reply"] is JsonObject existing) return Error(422, "error", "التقييم عليه رد بالفعل؛ عدّل الرد الموجود.");
            var reply = new JsonObject { ["id"] = NextId(), ["content"] = content };
            _replies[(long)reply["id"]!] = reply;
            f["reply"] = reply;
            return Data(reply.DeepClone());
        }
    }

    // ---------- categories ----------

    private List<JsonObject> Categories(long? parent)
    {
        lock (_gate)
            return _categories.Values.Where(c => (c["parent_id"]?.GetValue<long>()) == parent).OrderBy(c => (long)c["id"]!).ToList();
    }

    private JsonObject Render(JsonObject c, bool deep)
    {
        var o = (JsonObject)c.DeepClone();
        o.Remove("translations");
        if (deep) o["sub_categories"] = new JsonArray(Categories((long)c["id"]!).Select(k => (JsonNode)Render(k, true)).ToArray());
        return o;
    }

    private IResult GetCategory(long id, HttpRequest r)
    {
        lock (_gate)
        {
            if (!_categories.TryGetValue(id, out var c)) return Error(404, "not_found", "التصنيف غير موجود.");
            var o = Render(c, false);
            if (r.Headers.AcceptLanguage.ToString().StartsWith("en"))
                o["name"] = Text(c["translations"]?["en"]?["name"]) is { Length: > 0 } en ? en : Text(c["name"]);
            return Data(o);
        }
    }

    private IResult SaveCategory(long? id, JsonObject body)
    {
        lock (_gate)
        {
            JsonObject c;
            if (id is long existing)
            {
                if (!_categories.TryGetValue(existing, out c!)) return Error(404, "not_found", "التصنيف غير موجود.");
            }
            else
            {
                if (Text(body["name"]).Trim().Length == 0)
                    return Error(422, "error", "alert.invalid_fields", new JsonObject { ["name"] = new JsonArray("حقل اسم التصنيف مطلوب.") });
                var nid = NextId();
                c = new JsonObject { ["id"] = nid, ["name"] = "", ["status"] = "active", ["parent_id"] = null, ["image"] = null };
                _categories[nid] = c;
            }
            if (body["parent_id"] is JsonValue pv)
            {
                var parent = pv.GetValue<long>();
                if (parent == c["id"]!.GetValue<long>() || !_categories.ContainsKey(parent))
                    return Error(422, "error", "alert.invalid_fields", new JsonObject { ["parent_id"] = new JsonArray("التصنيف الأب غير صالح.") });
                c["parent_id"] = parent;
            }
            else if (body.ContainsKey("parent_id")) c["parent_id"] = null;
            foreach (var key in new[] { "name", "status", "image", "translations" })
                if (body.ContainsKey(key)) c[key] = body[key]?.DeepClone();
            return Data(Render(c, false));
        }
    }

    /// <summary>Salla has no hard delete for categories: "deleting" hides the category from the storefront.</summary>
    private IResult DeleteCategory(long id)
    {
        lock (_gate)
        {
            if (!_categories.TryGetValue(id, out var c)) return Error(404, "not_found", "التصنيف غير موجود.");
            c["status"] = "hidden";
            return Json(new JsonObject { ["status"] = 200, ["success"] = true, ["data"] = new JsonObject { ["message"] = "تم إخفاء التصنيف" } });
        }
    }
}
