// Stand-in for the AI providers AiTranslator calls: Anthropic Messages (/v1/messages), OpenAI Chat Completions
// (/v1/chat/completions) and Google Gemini (/v1beta/models/{model}:generateContent). Each answers in its
// provider's response shape; the reply is computed from the request's own text (the task named in the system
// prompt and the fields in the user prompt), never a fixed string. A missing or malformed key gets the
// provider's error status and body.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static MelveRo.Stubs.StubServer;

namespace MelveRo.Stubs;

public sealed class AiStub
{
    /// <summary>How many model calls were answered.</summary>
    public int Calls;

    public void Map(WebApplication app)
    {
        app.MapPost("/v1/messages", async (HttpRequest r) =>
        {
            var b = await BodyAsync(r);
            if (!r.Headers["x-api-key"].ToString().StartsWith("sk-ant-"))
                return Json(new JsonObject { ["type"] = "error", ["error"] = new JsonObject { ["type"] = "authentication_error", ["message"] = "invalid x-api-key" } }, 401);
            var reply = Answer(b["system"]?.ToString() ?? "", b["messages"]?[0]?["content"]?.ToString() ?? "");
            return Json(new JsonObject
            {
                ["id"] = "msg_" + Guid.NewGuid().ToString("N")[..12], ["type"] = "message", ["role"] = "assistant", ["model"] = b["model"]?.ToString(),
                ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = reply }), ["stop_reason"] = "end_turn",
            });
        });
        app.MapPost("/v1/chat/completions", async (HttpRequest r) =>
        {
            var b = await BodyAsync(r);
            var auth = r.Headers.Authorization.ToString();
            if (!auth.StartsWith("Bearer sk-"))
                return Json(new JsonObject { ["error"] = new JsonObject { ["message"] = "Incorrect API key provided.", ["type"] = "invalid_request_error", ["code"] = "invalid_api_key" } }, 401);
            var messages = b["messages"] as JsonArray;
            var reply = Answer(messages?[0]?["content"]?.ToString() ?? "", messages?[1]?["content"]?.ToString() ?? "");
            return Json(new JsonObject
            {
                ["id"] = "chatcmpl-" + Guid.NewGuid().ToString("N")[..12], ["object"] = "chat.completion", ["model"] = b["model"]?.ToString(),
                ["choices"] = new JsonArray(new JsonObject
                {
                    ["index"] = 0, ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = reply }, ["finish_reason"] = "stop",
                }),
            });
        });
        app.MapPost("/v1beta/models/{call}", async (string call, HttpRequest r) =>
        {
            if (!call.EndsWith(":generateContent")) return Results.NotFound();
            var b = await BodyAsync(r);
            if (!r.Headers["x-goog-api-key"].ToString().StartsWith("AIza"))
                return Json(new JsonObject { ["error"] = new JsonObject { ["code"] = 400, ["message"] = "API key not valid. Please pass a valid API key.", ["status"] = "INVALID_ARGUMENT" } }, 400);
            var reply = Answer(b["systemInstruction"]?["parts"]?[0]?["text"]?.ToString() ?? "", b["contents"]?[0]?["parts"]?[0]?["text"]?.ToString() ?? "");
            return Json(new JsonObject
            {
                ["candidates"] = new JsonArray(new JsonObject
                {
                    ["content"] = new JsonObject { ["parts"] = new JsonArray(new JsonObject { ["text"] = reply }), ["role"] = "model" },
                    ["finishReason"] = "STOP",
                }),
            });
        });
    }

    /// <summary>The model's text for the task the prompts describe.</summary>
    private string Answer(string system, string user)
    {
        Interlocked.Increment(ref Calls);
        if (user.StartsWith("Translate the following to English"))
        {
            var title = Field(user, "Title (Arabic)");
            return new JsonObject { ["title"] = English(title), ["description"] = English(Field(user, "Description (Arabic, may contain HTML)")) }.ToJsonString();
        }
        if (system.Contains("normalize an e-commerce product's bilingual fields"))
        {
            string nameAr = Field(user, "name_ar"), nameEn = Field(user, "name_en");
            string descAr = Field(user, "description_ar (may contain HTML)"), descEn = Field(user, "description_en (may contain HTML)");
            if (!IsArabic(nameAr) && nameAr.Length > 0) (nameAr, nameEn) = ("عربي: " + nameAr, nameAr);
            if (nameEn.Length == 0) nameEn = English(nameAr);
            if (descEn.Length == 0) descEn = English(descAr);
            return new JsonObject { ["name_ar"] = nameAr, ["name_en"] = nameEn, ["description_ar"] = descAr, ["description_en"] = descEn }.ToJsonString();
        }
        if (system.Contains("copywriter"))
        {
            var name = Field(user, "Product name");
            return new JsonObject
            {
                ["description_ar"] = $"<p>{name} بجودة مختارة لعملائنا.</p>", ["description_en"] = $"<p>{English(name)}, selected for our customers.</p>",
                ["meta_title"] = Cut($"{name} | تسوّق الآن", 60), ["meta_description"] = Cut($"اشترِ {name} أونلاين مع توصيل سريع.", 160),
            }.ToJsonString();
        }
        if (system.Contains("SEO metadata for the HOME PAGE"))
        {
            var store = Regex.Match(user, @"Store name: (.+)").Groups[1].Value.Trim();
            var words = Regex.Matches(user, @"[\u0600-\u06FF]{3,}").Select(m => m.Value).Distinct().Take(8).ToList();
            return new JsonObject
            {
                ["title"] = Cut(store, 60), ["description"] = Cut($"{store}: {string.Join("، ", words.Take(3))}", 160), ["keywords"] = string.Join(", ", words),
            }.ToJsonString();
        }
        var text = user[(user.LastIndexOf("Text to rewrite:\n", StringComparison.Ordinal) + "Text to rewrite:\n".Length)..];
        return "★ " + Regex.Replace(text.Trim(), @"\s+", " ");
    }

    /// <summary>The block after "Label:\n" up to the next blank line.</summary>
    private static string Field(string user, string label)
    {
        var i = user.IndexOf(label + ":\n", StringComparison.Ordinal);
        if (i < 0) return "";
        var rest = user[(i + label.Length + 2)..];
        var end = rest.IndexOf("\n\n", StringComparison.Ordinal);
        return (end < 0 ? rest : rest[..end]).Trim();
    }

    private static bool IsArabic(string s) => s.Any(c => c is >= '\u0600' and <= '\u06FF');
    private static string English(string ar) => ar.Length == 0 ? "" : $"EN[{ar}]";
    private static string Cut(string s, int max) => s.Length <= max ? s : s[..max];
}
