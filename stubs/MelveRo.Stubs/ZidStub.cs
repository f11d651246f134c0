// Stand-in for Zid's Manager API (https://api.zid.sa/v1/): managers/* with Authorization + X-Manager-Token,
// and the catalogue (products/, locations/) with Store-Id and Role as well. In-memory store answering in the
// JSON shape ZidApiClient reads ({ar,en} names, results/count/next pages, orders with payment.invoice rows).
// Tokens are the ones the platform stand-in hands out when a Zid pairing is approved.
using System.Text.Json.Nodes;
using static MelveRo.Stubs.StubServer;

namespace MelveRo.Stubs;

public sealed class ZidStub
{
    public const string StoreId = "88123";
    private const long LocationId = 501;

    private readonly object _gate = new();
    private readonly Dictionary<string, string> _tokens = new();   // authorization → manager token
    private readonly Dictionary<string, JsonObject> _products = new();
    private readonly Dictionary<long, JsonObject> _categories = new();
    private readonly Dictionary<long, JsonObject> _orders = new();
    public List<JsonObject> Customers { get; } = new();
    private readonly List<JsonObject> _carts = new();
    private readonly List<JsonObject> _reviews = new();
    private readonly Dictionary<string, byte[]> _imageBytes = new();
    private long _nextId = 7000;

    public JsonObject Store { get; } = new()
    {
        ["id"] = long.Parse(StoreId), ["title"] = new JsonObject { ["ar"] = "متجر زد التجريبي", ["en"] = "Zid Demo" },
        ["username"] = "zid-demo", ["url"] = "https://zid-demo.zid.example", ["currency"] = new JsonObject { ["code"] = "SAR" },
        ["vat_number"] = "311111111100003", ["meta_title"] = "", ["meta_description"] = "",
        ["city"] = new JsonObject { ["name"] = new JsonObject { ["ar"] = "الرياض" } }, ["address"] = "طريق الملك فهد",
        ["country"] = new JsonObject { ["code"] = "SA" },
    };

    public ZidStub()
    {
        Customers.Add(new JsonObject
        {
            ["id"] = 9001, ["name"] = "عميل الكاشير", ["email"] = "walkin@zid-demo.example",
            ["mobile"] = new JsonObject { ["country_code"] = "966", ["mobile"] = "500000001" },
            ["address"] = new JsonObject { ["city"] = new JsonObject { ["name"] = "الرياض" }, ["street"] = "العليا", ["district"] = "العليا" },
        });
        JsonObject Review(long id, int rating, string comment, string status, string customer, string product) => new()
        {
            ["id"] = id, ["rating"] = rating, ["comment"] = comment, ["status"] = status, ["customer"] = new JsonObject { ["name"] = customer },
            ["product"] = new JsonObject { ["id"] = "", ["name"] = new JsonObject { ["ar"] = product } }, ["reply"] = null,
            ["created_at"] = DateTime.UtcNow.AddHours(-id % 10).ToString("yyyy-MM-dd HH:mm:ss"),
        };
        _reviews.Add(Review(8801, 5, "ريحة ثابتة وتغليف فخم", "published", "سارة الشهري", "دهن عود"));
        _reviews.Add(Review(8802, 2, "التوصيل تأخر أسبوع", "pending", "ماجد الحربي", "بخور"));
    }

    /// <summary>Registers a token pair issued by the platform's Zid pairing.</summary>
    public void Issue(string authorization, string managerToken) { lock (_gate) _tokens[authorization] = managerToken; }
    public void Revoke(string authorization) { lock (_gate) _tokens.Remove(authorization); }

    private long NextId() => ++_nextId;

    public void Map(WebApplication app)
    {
        var v1 = app.MapGroup("/v1").AddEndpointFilter(async (ctx, next) =>
        {
            var r = ctx.HttpContext.Request;
            var auth = r.Headers.Authorization.ToString();
            bool ok;
            lock (_gate)
                ok = auth.StartsWith("Bearer ") && _tokens.TryGetValue(auth[7..], out var mgr) && mgr == r.Headers["X-Manager-Token"].ToString();
            var catalogue = !r.Path.Value!.StartsWith("/v1/managers/");
            if (ok && catalogue && (r.Headers["Store-Id"] != StoreId || r.Headers["Role"] != "Manager")) ok = false;
            return ok ? await next(ctx) : Error(401, "Unauthenticated.");
        });

        v1.MapGet("/managers/account/profile", () => Json(new JsonObject { ["user"] = new JsonObject { ["store"] = Store.DeepClone() } }));
        v1.MapMethods("/managers/store/settings", new[] { "PATCH" }, async (HttpRequest r) =>
        {
            var b = await BodyAsync(r);
            lock (_gate) foreach (var k in new[] { "meta_title", "meta_description" }) if (b[k] != null) Store[k] = b[k]!.DeepClone();
            return Json(new JsonObject { ["status"] = "ok" });
        });
        v1.MapGet("/managers/store/customers", (HttpRequest r) =>
        {
            var q = r.Query["search"].ToString();
            lock (_gate)
            {
                var all = Customers.Where(c => q.Length == 0 || Flat(c).Contains(q)).ToList();
                return Json(new JsonObject { ["customers"] = Arr(Paged(r, all, "page_size")), ["total_customers_count"] = all.Count });
            }
        });
        v1.MapGet("/managers/store/delivery-options", () => Json(new JsonObject { ["delivery_options"] = new JsonArray(new JsonObject { ["id"] = 31, ["name"] = "استلام من الفرع" }) }));
        v1.MapGet("/managers/store/payment-methods", () => Json(new JsonObject { ["payload"] = new JsonArray(new JsonObject { ["id"] = 41, ["code"] = "zid_cod", ["enabled"] = true }) }));
        v1.MapGet("/managers/store/coupons", () => Json(new JsonObject { ["coupons"] = new JsonArray() }));
        v1.MapPost("/managers/store/drafts", async (HttpRequest r) => CreateOrder(await BodyAsync(r)));

        // ---- orders ----
        v1.MapGet("/managers/store/orders", (HttpRequest r) =>
        {
            var status = r.Query["order_status"].ToString();
            var q = r.Query["search"].ToString();
            lock (_gate)
            {
                var all = _orders.Values.OrderByDescending(o => (long)o["id"]!)
                    .Where(o => status.Length == 0 || (string)o["order_status"]!["code"]! == status)
                    .Where(o => q.Length == 0 || Flat(o).Contains(q)).ToList();
                return Json(new JsonObject { ["orders"] = Arr(Paged(r, all, "per_page")), ["total_order_count"] = all.Count });
            }
        });
        v1.MapGet("/managers/store/orders/{id:long}/view", (long id) =>
        {
            lock (_gate) return _orders.TryGetValue(id, out var o) ? Json(new JsonObject { ["order"] = o.DeepClone() }) : Error(404, "الطلب غير موجود.");
        });
        v1.MapPost("/managers/store/orders/{id:long}/change-order-status", async (long id, HttpRequest r) =>
        {
            var code = (await BodyAsync(r))["order_status"]?.ToString() ?? "";
            lock (_gate)
            {
                if (!_orders.TryGetValue(id, out var o)) return Error(404, "الطلب غير موجود.");
                if (!StatusNames.TryGetValue(code, out var name)) return Error(422, "حالة الطلب غير صالحة.");
                o["order_status"] = new JsonObject { ["code"] = code, ["name"] = new JsonObject { ["ar"] = name } };
                return Json(new JsonObject { ["order"] = o.DeepClone() });
            }
        });

        // ---- categories ----
        v1.MapGet("/managers/store/categories", () => { lock (_gate) return Json(new JsonObject { ["categories"] = Arr(CategoryTree(null)) }); });
        v1.MapGet("/managers/store/categories/{id:long}/view", (long id) =>
        {
            lock (_gate) return _categories.TryGetValue(id, out var c) ? Json(new JsonObject { ["category"] = c.DeepClone() }) : Error(404, "التصنيف غير موجود.");
        });
        v1.MapPost("/managers/store/categories/add", async (HttpRequest r) => SaveCategory(null, await BodyAsync(r)));
        v1.MapPost("/managers/store/categories/{id:long}/update", async (long id, HttpRequest r) => SaveCategory(id, await BodyAsync(r)));
        v1.MapDelete("/managers/store/categories/{id:long}", (long id) =>
        {
            lock (_gate)
            {
                if (!_categories.Remove(id)) return Error(404, "التصنيف غير موجود.");
                foreach (var c in _categories.Values.Where(c => c["parent_id"]?.GetValue<long>() == id)) c["parent_id"] = null;
                foreach (var p in _products.Values) Remove((JsonArray)p["categories"]!, x => (long)x["id"]! == id);
                return Json(new JsonObject { ["status"] = "deleted" });
            }
        });

        // ---- carts and reviews ----
        v1.MapGet("/managers/store/abandoned-carts", (HttpRequest r) =>
        {
            var q = r.Query["search"].ToString();
            lock (_gate)
            {
                var all = _carts.Where(c => q.Length == 0 || Flat(c).Contains(q)).ToList();
                return Json(new JsonObject { ["carts"] = Arr(Paged(r, all, "page_size")), ["count"] = all.Count });
            }
        });
        v1.MapGet("/managers/store/reviews", (HttpRequest r) =>
        {
            var status = r.Query["status"].ToString();
            var q = r.Query["search"].ToString();
            lock (_gate)
            {
                var all = _reviews.Where(x => status.Length == 0 || (string)x["status"]! == status).Where(x => q.Length == 0 || Flat(x).Contains(q)).ToList();
                return Json(new JsonObject { ["reviews"] = Arr(Paged(r, all, "page_size")), ["total"] = all.Count });
            }
        });

        // ---- catalogue ----
        v1.MapGet("/locations/", () => Json(new JsonObject
        {
            ["results"] = new JsonArray(new JsonObject { ["id"] = LocationId, ["name"] = new JsonObject { ["ar"] = "الفرع الرئيسي", ["en"] = "Main" } }),
        }));
        v1.MapGet("/products/", ListProducts);
        v1.MapGet("/products/{id}/", (string id) => WithProduct(id, p => Json(Render(p))));
        v1.MapPost("/products/", async (HttpRequest r) => CreateProduct(await BodyAsync(r)));
        v1.MapMethods("/products/{id}/", new[] { "PATCH" }, async (string id, HttpRequest r) =>
        {
            var b = await BodyAsync(r);
            return WithProduct(id, p => Apply(p, b) ?? Json(Render(p)));
        });
        v1.MapDelete("/products/{id}/", (string id) =>
        {
            lock (_gate)
            {
                if (!_products.Remove(id)) return Error(404, "المنتج غير موجود.");
                foreach (var v in _products.Values.Where(v => v["parent_id"]?.ToString() == id).ToList()) _products.Remove(v["id"]!.ToString());
                return Results.NoContent();
            }
        });
        v1.MapGet("/products/{id}/categories/", (string id) => WithProduct(id, p => Json(new JsonObject { ["results"] = p["categories"]!.DeepClone() })));
        v1.MapPost("/products/{id}/categories/", async (string id, HttpRequest r) =>
        {
            var cid = long.TryParse((await BodyAsync(r))["id"]?.ToString(), out var c) ? c : 0;
            return WithProduct(id, p =>
            {
                if (!_categories.TryGetValue(cid, out var cat)) return Error(422, "التصنيف غير موجود.");
                var cats = (JsonArray)p["categories"]!;
                if (!cats.Any(x => (long)x!["id"]! == cid)) cats.Add(new JsonObject { ["id"] = cid, ["name"] = cat["name"]!.DeepClone() });
                return Json(new JsonObject { ["results"] = cats.DeepClone() });
            });
        });
        v1.MapDelete("/products/{id}/categories/{cid:long}/", (string id, long cid) =>
            WithProduct(id, p => { Remove((JsonArray)p["categories"]!, x => (long)x["id"]! == cid); return Results.NoContent(); }));
        v1.MapPost("/products/{id}/images/", async (string id, HttpRequest r) =>
        {
            if (!r.HasFormContentType) return Error(422, "الصورة لازم تترفع كملف.");
            var form = await r.ReadFormAsync();
            var file = form.Files["image"];
            if (file == null || file.Length == 0) return Error(422, "الصورة مطلوبة.");
            var main = form["display_order"] == "0";
            using var bytes = new MemoryStream();
            await file.CopyToAsync(bytes);
            return WithProduct(id, p =>
            {
                var images = (JsonArray)p["images"]!;
                var imgId = Guid.NewGuid().ToString("N");
                _imageBytes[imgId] = bytes.ToArray();
                var url = $"{r.Scheme}://{r.Host}/zid-images/{imgId}/{Uri.EscapeDataString(file.FileName)}";
                var img = new JsonObject { ["id"] = imgId, ["image"] = new JsonObject { ["full_size"] = url, ["large"] = url }, ["display_order"] = images.Count };
                images.Add(img);
                if (main) Reorder(images, img, 0);
                return Json(img.DeepClone(), 201);
            });
        });
        app.MapGet("/zid-images/{imageId}/{name}", (string imageId, string name) =>
        {
            lock (_gate) return _imageBytes.TryGetValue(imageId, out var b) ? Results.Bytes(b, "image/jpeg") : Results.NotFound();
        });
        v1.MapMethods("/products/{id}/images/{imageId}/", new[] { "PATCH" }, async (string id, string imageId, HttpRequest r) =>
        {
            var order = (int?)(await BodyAsync(r))["display_order"]?.GetValue<double>() ?? 0;
            return WithProduct(id, p =>
            {
                var images = (JsonArray)p["images"]!;
                if (images.FirstOrDefault(i => i!["id"]!.ToString() == imageId) is not JsonObject img) return Error(404, "الصورة غير موجودة.");
                Reorder(images, img, order);
                return Json(img.DeepClone());
            });
        });
        v1.MapDelete("/products/{id}/images/{imageId}/", (string id, string imageId) => WithProduct(id, p =>
        {
            var images = (JsonArray)p["images"]!;
            if (!Remove(images, i => i["id"]!.ToString() == imageId)) return Error(404, "الصورة غير موجودة.");
            _imageBytes.Remove(imageId);
            for (int k = 0; k < images.Count; k++) images[k]!["display_order"] = k;
            return Results.NoContent();
        }));
        v1.MapPost("/products/{id}/options/", async (string id, HttpRequest r) => AddOption(id, await BodyAsync(r)));
    }

    private static readonly Dictionary<string, string> StatusNames = new()
    {
        ["new"] = "جديد", ["preparing"] = "جاري التجهيز", ["ready"] = "جاهز", ["indelivery"] = "جاري التوصيل",
        ["delivered"] = "تم التوصيل", ["cancelled"] = "ملغي", ["reversed"] = "مسترجع",
    };

    internal static IResult Error(int status, string message, JsonObject? errors = null)
    {
        var o = new JsonObject { ["status"] = "error", ["message"] = new JsonObject { ["type"] = "error", ["description"] = message } };
        if (errors != null) o["errors"] = errors;
        return Json(o, status);
    }

    private static JsonArray Arr(IEnumerable<JsonNode> items) => new(items.Select(i => i.DeepClone()).ToArray());

    private static List<JsonNode> Paged(HttpRequest r, IEnumerable<JsonNode> all, string sizeKey)
    {
        int page = Math.Max(1, int.TryParse(r.Query["page"], out var p) ? p : 1);
        int size = Math.Clamp(int.TryParse(r.Query[sizeKey], out var s) ? s : 20, 1, 100);
        return all.Skip((page - 1) * size).Take(size).ToList();
    }

    private static bool Remove(JsonArray arr, Func<JsonNode, bool> match)
    {
        var hit = arr.FirstOrDefault(x => x != null && match(x));
        return hit != null && arr.Remove(hit);
    }

    private static void Reorder(JsonArray images, JsonObject img, int position)
    {
        images.Remove(img);
        images.Insert(Math.Clamp(position, 0, images.Count), img);
        for (int k = 0; k < images.Count; k++) images[k]!["display_order"] = k;
    }

    private static string Ar(JsonNode? n) => n is JsonObject o ? o["ar"]?.ToString() ?? o["en"]?.ToString() ?? "" : n?.ToString() ?? "";

    // ---------- products ----------

    private IResult WithProduct(string id, Func<JsonObject, IResult> f)
    {
        lock (_gate) return _products.TryGetValue(id, out var p) ? f(p) : Error(404, "المنتج غير موجود.");
    }

    private JsonObject Render(JsonObject p)
    {
        var o = (JsonObject)p.DeepClone();
        var id = p["id"]!.ToString();
        var variants = _products.Values.Where(v => v["parent_id"]?.ToString() == id).Select(v => (JsonNode)v.DeepClone()).ToArray();
        o["variants"] = new JsonArray(variants);
        o["has_options"] = variants.Length > 0;
        o["quantity"] = ((JsonArray)p["stocks"]!).Sum(s => s!["available_quantity"]!.GetValue<double>());
        return o;
    }

    private IResult ListProducts(HttpRequest r)
    {
        var q = r.Query["q"].ToString().Trim();
        long? category = long.TryParse(r.Query["category_id"], out var c) ? c : null;
        int page = Math.Max(1, int.TryParse(r.Query["page"], out var pg) ? pg : 1);
        int size = Math.Clamp(int.TryParse(r.Query["page_size"], out var s) ? s : 10, 1, 100);
        lock (_gate)
        {
            var all = _products.Values.Where(p => p["parent_id"] == null)
                .Where(p => q.Length == 0 || Ar(p["name"]).Contains(q, StringComparison.OrdinalIgnoreCase) || p["sku"]!.ToString().Contains(q, StringComparison.OrdinalIgnoreCase))
                .Where(p => category == null || ((JsonArray)p["categories"]!).Any(x => (long)x!["id"]! == category))
                .OrderByDescending(p => (long)p["seq"]!).ToList();
            var items = all.Skip((page - 1) * size).Take(size).Select(p => (JsonNode)Render(p)).ToArray();
            var more = page * size < all.Count;
            return Json(new JsonObject
            {
                ["count"] = all.Count,
                ["next"] = more ? $"https://api.zid.sa/v1/products/?page={page + 1}&page_size={size}" : null,
                ["previous"] = page > 1 ? $"https://api.zid.sa/v1/products/?page={page - 1}&page_size={size}" : null,
                ["results"] = new JsonArray(items),
            });
        }
    }

    private JsonObject NewProduct(string name, double price, string? parent)
    {
        var id = Guid.NewGuid().ToString();
        var p = new JsonObject
        {
            ["id"] = id, ["seq"] = NextId(), ["parent_id"] = parent, ["name"] = new JsonObject { ["ar"] = name },
            ["short_description"] = new JsonObject { ["ar"] = "" }, ["sku"] = "", ["barcode"] = "", ["price"] = price,
            ["sale_price"] = null, ["currency"] = "SAR", ["is_draft"] = false, ["is_published"] = true, ["is_infinite"] = false,
            ["stocks"] = new JsonArray(new JsonObject { ["location"] = new JsonObject { ["id"] = LocationId }, ["available_quantity"] = 0d, ["is_infinite"] = false }),
            ["images"] = new JsonArray(), ["html_url"] = $"https://zid-demo.zid.example/products/{id}", ["requires_shipping"] = true,
            ["weight"] = new JsonObject { ["value"] = 0, ["unit"] = "kg" }, ["seo"] = new JsonObject(), ["slug"] = "",
            ["purchase_restrictions"] = new JsonObject(), ["categories"] = new JsonArray(), ["options"] = new JsonArray(),
        };
        _products[id] = p;
        return p;
    }

    private IResult CreateProduct(JsonObject b)
    {
        var errors = new JsonObject();
        if (Ar(b["name"]).Trim().Length == 0) errors["name"] = new JsonArray("اسم المنتج مطلوب.");
        if (b["price"] is not JsonValue pv || !pv.TryGetValue<double>(out var price) || price < 0) errors["price"] = new JsonArray("السعر لازم يكون رقم موجب.");
        if (errors.Count > 0) return Error(422, "بيانات المنتج غير صالحة.", errors);
        lock (_gate)
        {
            var p = NewProduct(Ar(b["name"]), b["price"]!.GetValue<double>(), null);
            b.Remove("price");
            if (b["quantity"] is JsonValue q) { b.Remove("quantity"); p["stocks"]![0]!["available_quantity"] = q.GetValue<double>(); }
            return Apply(p, b) ?? Json(Render(p), 201);
        }
    }

    private IResult? Apply(JsonObject p, JsonObject b)
    {
        foreach (var (key, value) in b)
        {
            switch (key)
            {
                case "price" or "sale_price" or "cost":
                    if (value != null && (value is not JsonValue v || !v.TryGetValue<double>(out var d) || d < 0))
                        return Error(422, "بيانات المنتج غير صالحة.", new JsonObject { [key] = new JsonArray("لازم يكون رقم موجب.") });
                    p[key] = value?.DeepClone();
                    break;
                case "name" or "short_description" or "seo":
                    var merged = p[key] as JsonObject ?? new JsonObject();
                    foreach (var (k, x) in (value as JsonObject) ?? new JsonObject()) merged[k] = x?.DeepClone();
                    p[key] = merged.DeepClone();
                    break;
                case "stocks":
                    var stocks = new JsonArray();
                    foreach (var s in (value as JsonArray) ?? new JsonArray())
                        stocks.Add(new JsonObject
                        {
                            ["location"] = new JsonObject { ["id"] = long.Parse(s!["location"]!.ToString()) },
                            ["available_quantity"] = s["available_quantity"]!.GetValue<double>(), ["is_infinite"] = s["is_infinite"]?.GetValue<bool>() ?? false,
                        });
                    p["stocks"] = stocks;
                    break;
                default:
                    p[key] = value?.DeepClone();
                    break;
            }
        }
        return null;
    }

    private IResult AddOption(string productId, JsonObject b)
    {
        var values = (b["values"] as JsonArray)?.Select(Ar).Where(v => v.Length > 0).ToList() ?? new();
        if (Ar(b["name"]).Length == 0 || values.Count == 0) return Error(422, "اسم الخيار وقيمه مطلوبة.");
        lock (_gate)
        {
            if (!_products.TryGetValue(productId, out var p)) return Error(404, "المنتج غير موجود.");
            var option = new JsonObject
            {
                ["id"] = NextId(), ["name"] = new JsonObject { ["ar"] = Ar(b["name"]) },
                ["values"] = new JsonArray(values.Select(v => (JsonNode)new JsonObject { ["id"] = NextId(), ["name"] = new JsonObject { ["ar"] = v } }).ToArray()),
            };
            ((JsonArray)p["options"]!).Add(option);
            foreach (var old in _products.Values.Where(v => v["parent_id"]?.ToString() == productId).ToList()) _products.Remove(old["id"]!.ToString());
            IEnumerable<List<JsonObject>> combos = new[] { new List<JsonObject>() };
            foreach (var o in (JsonArray)p["options"]!)
                combos = combos.SelectMany(c => ((JsonArray)o!["values"]!).Select(v => c.Append(new JsonObject
                {
                    ["id"] = o["id"]!.GetValue<long>(), ["name"] = o["name"]!.DeepClone(), ["value_id"] = v!["id"]!.GetValue<long>(), ["value"] = v["name"]!.DeepClone(),
                }).ToList())).ToList();
            foreach (var combo in combos)
            {
                var variant = NewProduct(Ar(p["name"]) + " - " + string.Join(" / ", combo.Select(a => Ar(a["value"]))), p["price"]!.GetValue<double>(), productId);
                variant["attributes"] = new JsonArray(combo.Select(a => (JsonNode)a).ToArray());
            }
            return Json(option.DeepClone(), 201);
        }
    }

    // ---------- categories ----------

    private IEnumerable<JsonNode> CategoryTree(long? parent)
        => _categories.Values.Where(c => c["parent_id"]?.GetValue<long>() == parent).OrderBy(c => (long)c["id"]!)
            .Select(c => { var o = (JsonObject)c.DeepClone(); o["sub_categories"] = Arr(CategoryTree((long)c["id"]!)); return (JsonNode)o; }).ToList();

    private IResult SaveCategory(long? id, JsonObject b)
    {
        lock (_gate)
        {
            JsonObject c;
            if (id is long existing)
            {
                if (!_categories.TryGetValue(existing, out c!)) return Error(404, "التصنيف غير موجود.");
            }
            else
            {
                if (Ar(b["name"]).Trim().Length == 0) return Error(422, "اسم التصنيف مطلوب.", new JsonObject { ["name"] = new JsonArray("اسم التصنيف مطلوب.") });
                var nid = NextId();
                c = new JsonObject { ["id"] = nid, ["name"] = new JsonObject(), ["parent_id"] = null, ["is_published"] = true, ["image"] = "" };
                _categories[nid] = c;
            }
            if (b["name"] is JsonObject names)
                foreach (var (k, v) in names) c["name"]![k] = v?.DeepClone();
            if (b.ContainsKey("parent_id"))
            {
                var parent = b["parent_id"]?.GetValue<long>();
                if (parent is long pid && (pid == (long)c["id"]! || !_categories.ContainsKey(pid))) return Error(422, "التصنيف الأب غير صالح.");
                c["parent_id"] = parent;
            }
            if (b["is_published"] is JsonValue pub) c["is_published"] = pub.GetValue<bool>();
            return Json(new JsonObject { ["category"] = c.DeepClone() });
        }
    }

    // ---------- orders ----------

    private IResult CreateOrder(JsonObject b)
    {
        lock (_gate)
        {
            var lines = new List<(JsonObject Product, int Qty)>();
            foreach (var line in (b["products"] as JsonArray) ?? new JsonArray())
            {
                var sku = line?["sku"]?.ToString() ?? "";
                var product = _products.Values.FirstOrDefault(p => p["sku"]!.ToString() == sku && sku.Length > 0);
                if (product == null) return Error(422, $"المنتج بالكود {sku} غير موجود.");
                lines.Add((product, line!["quantity"]!.GetValue<int>()));
            }
            if (lines.Count == 0) return Error(422, "الطلب بلا منتجات.");
            if (b["customer"]?["mobile_number"]?.ToString() is not { Length: > 0 }) return Error(422, "جوال العميل مطلوب.");
            foreach (var (p, q) in lines)
            {
                var stock = p["stocks"]![0]!;
                stock["available_quantity"] = Math.Max(0, stock["available_quantity"]!.GetValue<double>() - q);
            }
            var sub = lines.Sum(l => (l.Product["sale_price"] is JsonValue s && s.GetValue<double>() > 0 ? s.GetValue<double>() : l.Product["price"]!.GetValue<double>()) * l.Qty);
            var tax = Math.Round(sub * 0.15, 2);
            var id = NextId();
            var order = new JsonObject
            {
                ["id"] = id, ["invoice_number"] = 100000 + id, ["order_total"] = sub + tax, ["currency_code"] = b["currency_code"]?.ToString() ?? "SAR",
                ["order_status"] = new JsonObject { ["code"] = "new", ["name"] = new JsonObject { ["ar"] = StatusNames["new"] } },
                ["customer"] = new JsonObject { ["id"] = 9001, ["name"] = b["customer"]!["full_name"]?.DeepClone(), ["mobile"] = "+" + b["customer"]!["mobile_country_code"] + b["customer"]!["mobile_number"] },
                ["created_at"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
                ["payment"] = new JsonObject
                {
                    ["method"] = new JsonObject { ["code"] = "zid_cod", ["name"] = new JsonObject { ["ar"] = "الدفع عند الاستلام" } },
                    ["invoice"] = new JsonArray(
                        new JsonObject { ["code"] = "sub_totals", ["value"] = sub, ["title"] = "المجموع" },
                        new JsonObject { ["code"] = "tax", ["value"] = tax, ["title"] = "الضريبة" },
                        new JsonObject { ["code"] = "total", ["value"] = sub + tax, ["title"] = "الإجمالي" }),
                },
                ["products"] = new JsonArray(lines.Select(l => (JsonNode)new JsonObject
                {
                    ["id"] = l.Product["id"]!.ToString(), ["sku"] = l.Product["sku"]!.ToString(), ["name"] = l.Product["name"]!.DeepClone(),
                    ["quantity"] = l.Qty, ["price"] = l.Product["price"]!.GetValue<double>(),
                }).ToArray()),
                ["shipping"] = new JsonObject { ["address"] = b["consignee"]?["address"] is JsonObject a ? new JsonObject
                {
                    ["city"] = new JsonObject { ["name"] = a["city_name"]?.DeepClone() }, ["street"] = a["line_1"]?.DeepClone(), ["district"] = a["line_2"]?.DeepClone(),
                } : null },
            };
            _orders[id] = order;
            return Json(new JsonObject { ["order"] = order.DeepClone() }, 201);
        }
    }
}
