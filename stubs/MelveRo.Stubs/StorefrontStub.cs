// Stand-ins for the storefronts products are imported from:
//  • a WooCommerce store (Store API /wp-json/wc/store/v1: categories, products with minor-unit prices, variable
//    products and their variations, X-WP-Total/X-WP-TotalPages) under /woo, and one under /blocked that refuses
//    every request with 403 as a hosting firewall does;
//  • a Zid storefront (/api/v1/categories, /api/v1/products?page=) at the root.
// In-memory catalogues with categories, variable products and images (served under /shop-images/).
using System.Text.Json.Nodes;
using static MelveRo.Stubs.StubServer;

namespace MelveRo.Stubs;

public sealed class StorefrontStub
{
    private sealed record WooProduct(long Id, string Name, string Sku, double Price, double? Sale, long Category,
        string[] Images, (long Id, string Size, string Sku, double Price)[] Variations, string NameEn = "");

    private static readonly (long Id, string Name, string Slug)[] WooCategories =
        { (15, "عبايات", "abayas"), (16, "عطور", "perfumes"), (17, "Uncategorized", "uncategorized") };

    private static readonly WooProduct[] WooProducts =
    {
        new(101, "عباية كريب سوداء", "ABY-1", 250, 220, 15, new[] { "aby-1-front.jpg", "aby-1-back.jpg" }, Array.Empty<(long, string, string, double)>(), "Black crepe abaya"),
        new(102, "عباية مطرزة", "ABY-2", 300, null, 15, new[] { "aby-2.jpg" }, new[] { (1021L, "S", "ABY-2-S", 300.0), (1022L, "M", "ABY-2-M", 320.0) }),
        new(103, "عطر عود", "OUD-1", 180.5, null, 16, new[] { "oud.jpg" }, Array.Empty<(long, string, string, double)>()),
    };

    public void Map(WebApplication app)
    {
        app.MapGet("/blocked/{**path}", () => Results.Content("<html>Access denied</html>", "text/html", null, 403));
        app.MapGet("/shop-images/{name}", (string name) => Results.Bytes(System.Text.Encoding.UTF8.GetBytes("image:" + name), "image/jpeg"));

        var woo = app.MapGroup("/woo/wp-json/wc/store/v1");
        woo.MapGet("/products/categories", (HttpRequest r, HttpResponse resp) => WooPage(r, resp, WooCategories.Select(c => (JsonNode)new JsonObject
        {
            ["id"] = c.Id, ["name"] = c.Name, ["slug"] = c.Slug, ["parent"] = 0,
            ["count"] = WooProducts.Count(p => p.Category == c.Id),
        }).ToList()));
        woo.MapGet("/products", (HttpRequest r, HttpResponse resp) =>
        {
            var sku = r.Query["sku"].ToString();
            var lang = r.Query["lang"].ToString();
            long? category = long.TryParse(r.Query["category"], out var c) ? c : null;
            var list = WooProducts.Where(p => category == null || p.Category == category)
                                  .Where(p => sku.Length == 0 || p.Sku == sku)
                                  .Select(p => (JsonNode)WooJson(r, p, lang == "en")).ToList();
            return WooPage(r, resp, list);
        });
        woo.MapGet("/products/{id:long}", (long id, HttpRequest r) =>
        {
            foreach (var p in WooProducts)
                foreach (var v in p.Variations.Where(v => v.Id == id))
                    return Json(new JsonObject
                    {
                        ["id"] = v.Id, ["sku"] = v.Sku, ["is_in_stock"] = true, ["prices"] = Prices(v.Price, null),
                        ["images"] = new JsonArray(),
                    });
            return WooProducts.FirstOrDefault(p => p.Id == id) is { } product ? Json(WooJson(r, product, false)) : Results.NotFound();
        });

        app.MapGet("/api/v1/categories", () => Json(new JsonArray(
            new JsonObject { ["id"] = 3621051, ["name"] = "بخور" }, new JsonObject { ["id"] = 3621052, ["name"] = "مباخر" })));
        app.MapGet("/api/v1/products", (HttpRequest r) =>
        {
            var page = int.TryParse(r.Query["page"], out var pg) ? pg : 1;
            var all = new[]
            {
                ZidProduct(r, "a1b2", "بخور كمبودي", "BKH-1", 95, 85, 3621051),
                ZidProduct(r, "c3d4", "مبخرة نحاس", "MBK-1", 140, null, 3621052),
            };
            var items = all.Skip((page - 1) * 1).Take(1).ToArray();
            return Json(new JsonObject { ["results"] = new JsonArray(items), ["pages_count"] = all.Length });
        });
    }

    private static JsonObject Prices(double price, double? sale) => new()
    {
        ["price"] = ((long)Math.Round((sale ?? price) * 100)).ToString(), ["regular_price"] = ((long)Math.Round(price * 100)).ToString(),
        ["sale_price"] = ((long)Math.Round((sale ?? price) * 100)).ToString(), ["currency_minor_unit"] = 2, ["currency_code"] = "SAR",
    };

    private static string Image(HttpRequest r, string name) => $"{r.Scheme}://{r.Host}/shop-images/{name}";

    private static JsonObject WooJson(HttpRequest r, WooProduct p, bool english)
    {
        var variable = p.Variations.Length > 0;
        return new JsonObject
        {
            ["id"] = p.Id, ["name"] = english && p.NameEn.Length > 0 ? p.NameEn : p.Name, ["sku"] = p.Sku,
            ["permalink"] = $"{r.Scheme}://{r.Host}/woo/product/{p.Id}", ["description"] = $"<p>{p.Name}</p><script>x()</script>",
            ["on_sale"] = p.Sale != null, ["prices"] = Prices(p.Price, p.Sale), ["is_in_stock"] = true,
            ["images"] = new JsonArray(p.Images.Select(i => (JsonNode)new JsonObject { ["src"] = Image(r, i) }).ToArray()),
            ["categories"] = new JsonArray(new JsonObject { ["id"] = p.Category }),
            ["type"] = variable ? "variable" : "simple",
            ["attributes"] = variable
                ? new JsonArray(new JsonObject
                {
                    ["name"] = "المقاس",
                    ["terms"] = new JsonArray(p.Variations.Select(v => (JsonNode)new JsonObject { ["name"] = v.Size, ["slug"] = v.Size.ToLowerInvariant() }).ToArray()),
                })
                : new JsonArray(),
            ["variations"] = new JsonArray(p.Variations.Select(v => (JsonNode)new JsonObject
            {
                ["id"] = v.Id, ["attributes"] = new JsonArray(new JsonObject { ["name"] = "المقاس", ["value"] = v.Size.ToLowerInvariant() }),
            }).ToArray()),
        };
    }

    private static IResult WooPage(HttpRequest r, HttpResponse resp, List<JsonNode> all)
    {
        int per = Math.Clamp(int.TryParse(r.Query["per_page"], out var pp) ? pp : 10, 1, 100);
        int page = Math.Max(1, int.TryParse(r.Query["page"], out var pg) ? pg : 1);
        resp.Headers["X-WP-Total"] = all.Count.ToString();
        resp.Headers["X-WP-TotalPages"] = Math.Max(1, (all.Count + per - 1) / per).ToString();
        return Json(new JsonArray(all.Skip((page - 1) * per).Take(per).Select(n => n.DeepClone()).ToArray()));
    }

    private static JsonNode ZidProduct(HttpRequest r, string id, string name, string sku, double price, double? sale, long category) => new JsonObject
    {
        ["id"] = id, ["name"] = name, ["description"] = $"<p>{name}</p>", ["price"] = price, ["sale_price"] = sale, ["sku"] = sku,
        ["in_stock"] = true, ["images"] = new JsonArray(new JsonObject { ["image"] = new JsonObject { ["full_size"] = Image(r, sku + ".jpg") } }),
        ["categories"] = new JsonArray(new JsonObject { ["id"] = category }),
    };
}
