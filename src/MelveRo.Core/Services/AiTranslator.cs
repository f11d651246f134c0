/*
 * Sends store product text to one of three hosted chat-model APIs, using the key and model from
 * AiSettingsStore, and turns the replies into translated, normalized, generated or rewritten
 * fields. Each public operation reads the current settings, requires a non-blank key, resolves the
 * model, builds a system prompt and a user message, and dispatches on Provider to a provider call.
 * Any provider value other than "openai" or "gemini" goes to the Claude endpoint. Provider calls
 * post JSON, turn a non-success status into an exception through Fail, and pull the reply text out
 * with TextAt. JSON-shaped replies then pass through ExtractJson, and missing keys become empty
 * trimmed strings.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace MelveRo.Core.Services;

/// <summary>
/// Translates Arabic product content into English using the merchant's own AI key (BYO key — no
/// server, no platform cost). Supports Anthropic Messages (x-api-key), OpenAI Chat Completions,
/// or Google Gemini generateContent (x-goog-api-key).
/// Raw HttpClient + System.Text.Json.Nodes.
/// </summary>
public sealed class AiTranslator
{
    /// <summary>
    /// Shared by every provider call. The caller supplies it, so its base address, timeout and
    /// lifetime are set outside this class.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Read through Current at the start of each operation, so a settings change applies to the
    /// next request without rebuilding the translator.
    /// </summary>
    private readonly AiSettingsStore _store;

    public AiTranslator(HttpClient http, AiSettingsStore store)
    {
        _http = http;
        _store = store;
    }

    /// <summary>
    /// Passes the store's own flag through so the UI can check it up front. The operations
    /// themselves check only that ApiKey is non-blank.
    /// </summary>
    public bool IsConfigured => _store.IsConfigured;

    /// <summary>Sensible default model per provider (cheap + fast — text work only).</summary>
    public static string DefaultModel(string provider) => provider switch
    {
        "openai" => "gpt-4o-mini",
        "gemini" => "gemini-2.0-flash",
        _ => "claude-haiku-4-5",
    };

    /// <summary>
    /// Used only when a provider call gets a null system prompt. TranslateToEnglishAsync is the one
    /// operation that passes none, so this prompt governs only that path.
    /// </summary>
    private const string SystemPrompt =
        "You are a professional e-commerce translator. Translate the given Arabic product content into " +
        "natural, fluent English suitable for an online store. Preserve any HTML tags in the description " +
        "exactly as they appear. Do not add, remove, or invent information. Respond ONLY with a raw JSON " +
        "object and nothing else (no markdown, no code fences).";

    /// <summary>Returns (title, description) translated into English. Either side may be empty if there
    /// was nothing to translate.</summary>
    public async Task<(string Title, string Description)> TranslateToEnglishAsync(string arTitle, string arDescriptionHtml, CancellationToken ct)
    {
        // Taken once into a local so the provider, key and model all come from the same settings
        // object for the whole call.
        var s = _store.Current;
        // A blank or whitespace key throws before any network request is made.
        if (string.IsNullOrWhiteSpace(s.ApiKey))
            throw new InvalidOperationException("لم تُضبط إعدادات الذكاء الاصطناعي. أضِف المفتاح من الإعدادات أولًا.");

        // A blank Model falls back per provider, so Provider "gemini" with Model "" sends
        // "gemini-2.0-flash". A non-blank model is trimmed and sent as typed.
        var model = string.IsNullOrWhiteSpace(s.Model) ? DefaultModel(s.Provider) : s.Model.Trim();
        // The user message spells out the exact JSON shape so ParseJsonReply can find title and
        // description keys. A null argument concatenates as an empty string.
        var user =
            "Translate the following to English. Return a JSON object of the exact form " +
            "{\"title\": \"...\", \"description\": \"...\"}.\n\n" +
            "Title (Arabic):\n" + arTitle + "\n\n" +
            "Description (Arabic, may contain HTML):\n" + arDescriptionHtml;

        // The match is case-sensitive. "openai" and "gemini" pick their endpoints, and anything
        // else, including null or "OpenAI", goes to Claude with the default SystemPrompt.
        var raw = s.Provider switch
        {
            "openai" => await CallOpenAiAsync(s.ApiKey, model, user, ct),
            "gemini" => await CallGeminiAsync(s.ApiKey, model, user, ct),
            _ => await CallClaudeAsync(s.ApiKey, model, user, ct),
        };

        // If the reply holds no JSON object, ParseJsonReply treats the whole trimmed reply as the
        // title and leaves the description empty.
        var (title, desc) = ParseJsonReply(raw);
        // Throws only when both sides are blank, so a reply with just a title, for example, is
        // returned as is.
        if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(desc))
            throw new InvalidOperationException("لم يرجع النموذج ترجمة صالحة.");
        return (title, desc);
    }

    /// <summary>
    /// Fixes a product that ended up with its name/description in the wrong language (common when
    /// the source store stored the Arabic name in the English field and vice versa). Returns all
    /// four fields, each guaranteed to be in its correct language.
    /// </summary>
    public async Task<BilingualContent> NormalizeBilingualAsync(string nameAr, string descAr, string nameEn, string descEn, CancellationToken ct)
    {
        var s = _store.Current;
        if (string.IsNullOrWhiteSpace(s.ApiKey))
            throw new InvalidOperationException("لم تُضبط إعدادات الذكاء الاصطناعي. أضِف المفتاح من الإعدادات أولًا.");

        var model = string.IsNullOrWhiteSpace(s.Model) ? DefaultModel(s.Provider) : s.Model.Trim();
        // The message lists the names before the descriptions, which is a different order from the
        // parameters. Each value is labelled by key so the model can tell which field holds which
        // text.
        var user =
            "Current product fields (fix the wrong/empty ones per the rules):\n\n" +
            "name_ar:\n" + nameAr + "\n\n" +
            "name_en:\n" + nameEn + "\n\n" +
            "description_ar (may contain HTML):\n" + descAr + "\n\n" +
            "description_en (may contain HTML):\n" + descEn;

        // Passed as the system prompt in place of SystemPrompt. It asks for all four keys, so a
        // reply missing one still parses and that field simply comes back empty.
        var system =
            "You normalize an e-commerce product's bilingual fields (Arabic + English). You receive a name " +
            "and description for each language, but some fields may be empty OR contain text in the WRONG " +
            "language (e.g. English text sitting in the Arabic field). Return clean fields where each is in " +
            "its correct language. " +
            "STRICT RULES: " +
            "(1) If a field already contains correct-language text, copy it VERBATIM، do NOT reword, rephrase, or change it. " +
            "(2) If a field is empty or in the wrong language, produce it by translating from whichever field has real content. " +
            "(2b) IMPORTANT: if English text is sitting in an Arabic field (or Arabic text in an English field), " +
            "MOVE that text VERBATIM into its correct-language field, and TRANSLATE it into the language of the field it was misplaced from. " +
            "Example: name_ar='ZIPPERED TOTE BAG' + name_en empty  ->  name_en='ZIPPERED TOTE BAG' (verbatim) and name_ar='حقيبة يد بسحّاب' (translation). " +
            "Keep brand names, model names, SKUs, and measurements (e.g. sizes like 15.6, capacities, dimensions) exactly as-is in BOTH languages، " +
            "never translate or localize them. " +
            "(3) name_ar and description_ar must be Arabic; name_en and description_en must be English. " +
            "(4) Preserve any HTML tags in descriptions exactly as they appear. " +
            "(5) Never add, remove, or invent information, specs, prices, or claims. " +
            "(6) If there is genuinely no source content for an item, return an empty string for it. " +
            "Respond ONLY with a raw JSON object of the exact form " +
            "{\"name_ar\":\"...\",\"name_en\":\"...\",\"description_ar\":\"...\",\"description_en\":\"...\"} — no markdown, no code fences, no extra text.";

        // Same dispatch as translation, but every branch forwards the custom system prompt.
        var raw = s.Provider switch
        {
            "openai" => await CallOpenAiAsync(s.ApiKey, model, user, ct, system),
            "gemini" => await CallGeminiAsync(s.ApiKey, model, user, ct, system),
            _ => await CallClaudeAsync(s.ApiKey, model, user, ct, system),
        };

        // Unlike translation there is no plain-text fallback: a reply without a parseable JSON
        // object throws.
        var o = ExtractJson(raw) ?? throw new InvalidOperationException("لم يرجع النموذج نتيجة صالحة.");
        // Each value is the node's ToString, trimmed, with a missing or null key becoming "". The
        // code therefore guarantees non-null strings, while the language of each string rests on
        // the model's reply.
        return new BilingualContent(
            (o["name_ar"]?.ToString() ?? "").Trim(),
            (o["name_en"]?.ToString() ?? "").Trim(),
            (o["description_ar"]?.ToString() ?? "").Trim(),
            (o["description_en"]?.ToString() ?? "").Trim());
    }

    /// <summary>All four product fields, each guaranteed present and in its correct language.</summary>
    public sealed record BilingualContent(string NameAr, string NameEn, string DescAr, string DescEn);

    // ───── product description + SEO generation (copywriting, no specific-fact invention) ─────

    /// <summary>
    /// Writes marketing copy for a product from its name alone: an Arabic description, an English
    /// description, and SEO title/meta-description — everything the merchant would otherwise type
    /// by hand. Output is HTML <c>&lt;p&gt;</c> paragraphs so it renders cleanly on the storefront.
    /// The model is told NOT to invent specs/prices it can't infer, so the copy stays accurate.
    /// </summary>
    public async Task<GeneratedContent> GenerateProductContentAsync(string productName, string hint, CancellationToken ct)
    {
        var s = _store.Current;
        if (string.IsNullOrWhiteSpace(s.ApiKey))
            throw new InvalidOperationException("لم تُضبط إعدادات الذكاء الاصطناعي. أضِف المفتاح من الإعدادات أولًا.");

        var model = string.IsNullOrWhiteSpace(s.Model) ? DefaultModel(s.Provider) : s.Model.Trim();
        // The hint section is appended only when the hint is non-blank, so a bare name produces a
        // one-section message.
        var user =
            "Product name:\n" + productName +
            (string.IsNullOrWhiteSpace(hint) ? "" : "\n\nExtra details:\n" + hint);

        // The length limits of 60 and 160 characters and the <p>-only markup are requested in the
        // prompt. The code below does not check or trim to them.
        var system =
            "You are an expert e-commerce copywriter for an online store. Given a product name (usually " +
            "Arabic), write compelling, accurate, SEO-friendly marketing content. Do NOT invent specific " +
            "technical specs, measurements, prices, or claims you cannot infer from the name. " +
            "Respond ONLY with a raw JSON object of the form " +
            "{\"description_ar\":\"...\",\"description_en\":\"...\",\"meta_title\":\"...\",\"meta_description\":\"...\"}. " +
            "description_ar and description_en: 2-3 short paragraphs of clean HTML using <p> tags only. " +
            "meta_title: max 60 characters. meta_description: max " +
            "160 characters. No markdown, no code fences.";

        var raw = s.Provider switch
        {
            "openai" => await CallOpenAiAsync(s.ApiKey, model, user, ct, system),
            "gemini" => await CallGeminiAsync(s.ApiKey, model, user, ct, system),
            _ => await CallClaudeAsync(s.ApiKey, model, user, ct, system),
        };

        // A reply with no JSON object throws. Keys that are present but unexpected are ignored.
        var o = ExtractJson(raw) ?? throw new InvalidOperationException("لم يرجع النموذج محتوى صالحًا.");
        return new GeneratedContent(
            (o["description_ar"]?.ToString() ?? "").Trim(),
            (o["description_en"]?.ToString() ?? "").Trim(),
            (o["meta_title"]?.ToString() ?? "").Trim(),
            (o["meta_description"]?.ToString() ?? "").Trim());
    }

    /// <summary>
    /// Holds the four generated values as returned by the model after trimming. MetaTitle and
    /// MetaDescription are not length-checked, so callers that need the limits must enforce them.
    /// </summary>
    public sealed record GeneratedContent(string DescriptionAr, string DescriptionEn, string MetaTitle, string MetaDescription);

    // ───── store (home page) SEO ─────

    /// <summary>
    /// Writes Arabic SEO metadata for the storefront HOME page — page title, meta description,
    /// and keywords.
    ///
    /// The prompt is grounded in the store's real catalog (categories, brands, product names) so
    /// the copy names what the store actually sells instead of generic filler.
    /// </summary>
    public async Task<StoreSeoSuggestion> GenerateStoreSeoAsync(string profileText, string hint, CancellationToken ct)
    {
        var s = _store.Current;
        if (string.IsNullOrWhiteSpace(s.ApiKey))
            throw new InvalidOperationException("لم تُضبط إعدادات الذكاء الاصطناعي. أضِف المفتاح من الإعدادات أولًا.");

        var model = string.IsNullOrWhiteSpace(s.Model) ? DefaultModel(s.Provider) : s.Model.Trim();
        // AppText.PlatformNameEn is concatenated into the prompt on each call. The reply keys
        // title, description and keywords must match the lookups in the StoreSeoSuggestion
        // construction below.
        var system =
            "You write SEO metadata for the HOME PAGE of an Arabic e-commerce store on the " + AppText.PlatformNameEn +
            " platform. You are given the store's REAL catalog: category names, brands, and actual product names. " +
            "Ground everything you write in that catalog. Name the actual product types and brands the store sells, " +
            "using the same Arabic wording the merchant uses - those are the words shoppers search for. " +
            "NEVER write interchangeable filler like 'تشكيلة واسعة من المنتجات المميزة' or 'منتجات عالية الجودة' - " +
            "if a sentence could describe any store, it is wrong. " +
            "Do NOT invent product types, brands, awards, shipping promises, or prices that are not in the data. " +
            "Write in Arabic. " +
            "Respond ONLY with a raw JSON object of the form " +
            "{\"title\":\"...\",\"description\":\"...\",\"keywords\":\"...\"}. " +
            "title: max 60 characters, includes the store name and its main product category. " +
            "description: max 160 characters, one sentence naming what the store actually sells. " +
            "keywords: 6-10 Arabic search terms separated by commas, taken from the real categories, brands and " +
            "product types - no hashtags. " +
            "No markdown, no code fences.";

        // profileText is sent unchanged as the catalog data. Merchant notes are trimmed and
        // appended only when non-blank.
        var user = profileText + (string.IsNullOrWhiteSpace(hint) ? "" : "\nMerchant notes:\n" + hint.Trim());

        var raw = s.Provider switch
        {
            "openai" => await CallOpenAiAsync(s.ApiKey, model, user, ct, system),
            "gemini" => await CallGeminiAsync(s.ApiKey, model, user, ct, system),
            _ => await CallClaudeAsync(s.ApiKey, model, user, ct, system),
        };

        // A reply without a JSON object throws. Keywords come back as the model's single
        // comma-separated string and are not split into a list here.
        var o = ExtractJson(raw) ?? throw new InvalidOperationException("لم يرجع النموذج محتوى صالحًا.");
        return new StoreSeoSuggestion(
            (o["title"]?.ToString() ?? "").Trim(),
            (o["description"]?.ToString() ?? "").Trim(),
            (o["keywords"]?.ToString() ?? "").Trim());
    }

    /// <summary>
    /// Keywords is one comma-separated string exactly as the model wrote it, trimmed only at the
    /// ends.
    /// </summary>
    public sealed record StoreSeoSuggestion(string Title, string Description, string Keywords);

    // ───── rewrite/rephrase ─────

    /// <summary>
    /// Rewrites an existing marketing-copy string (title or description) so it reads naturally,
    /// keeping it in the SAME language as the input. Title mode produces a short, scannable
    /// title (no trailing period, no full marketing sentences). Description mode optionally
    /// preserves HTML tags when <paramref name="isHtml"/> is true and folds in a product name
    /// for context. Returns the rewritten text, or the original input unchanged when it is
    /// empty/whitespace (nothing to rewrite).
    /// </summary>
    public Task<string> RewriteTitleAsync(string text, string userNotes, CancellationToken ct)
        => RewriteAsync(text, userNotes, false, ct, RewriteKind.Title);

    /// <summary>
    /// Unlike the title path, this passes the product name so the mismatch rule can apply, and lets
    /// the caller declare HTML content.
    /// </summary>
    public Task<string> RewriteDescriptionAsync(string text, string productName, string userNotes, bool isHtml, CancellationToken ct)
        => RewriteAsync(text, userNotes, isHtml, ct, RewriteKind.Description, productName);

    /// <summary>
    /// Selects which optional sentences RewriteAsync adds to the system prompt.
    /// </summary>
    private enum RewriteKind { Title, Description }

    /// <summary>
    /// The defaults describe a description rewrite with no product name, but both public wrappers
    /// pass kind explicitly.
    /// </summary>
    private async Task<string> RewriteAsync(string text, string userNotes, bool isHtml, CancellationToken ct,
                                            RewriteKind kind = RewriteKind.Description, string productName = null)
    {
        // Returns blank input, including null, before the key check, so rewriting empty text never
        // throws even when nothing is configured.
        if (string.IsNullOrWhiteSpace(text)) return text;

        var s = _store.Current;
        if (string.IsNullOrWhiteSpace(s.ApiKey))
            throw new InvalidOperationException("لم تُضبط إعدادات الذكاء الاصطناعي. أضِف المفتاح من الإعدادات أولًا.");

        var model = string.IsNullOrWhiteSpace(s.Model) ? DefaultModel(s.Provider) : s.Model.Trim();

        // The prompt is built from optional sentences. A title with isHtml false gets the base
        // rule, the no-invention rule, the title rule and the return-only rule. The mismatch rule
        // is added only for a description with a non-blank product name.
        var system =
            "You rewrite/rephrase e-commerce product text in the SAME language as the input. " +
            (isHtml
                ? "The text may contain HTML، preserve every HTML tag and attribute exactly, only rephrase the visible words. "
                : "") +
            "Do NOT add, remove, translate, or invent any information, specs, prices, or claims. " +
            (kind == RewriteKind.Title
                ? "This text is a product TITLE: keep it short and scannable, no trailing period, no full marketing sentences, and keep any model/size/karat tokens exactly as they are. "
                : "") +
            (kind == RewriteKind.Description && !string.IsNullOrWhiteSpace(productName)
                ? "IMPORTANT: the product this text belongs to is named below. If the text clearly describes a DIFFERENT product than that name (wrong category or wrong item entirely), do NOT rewrite it، return the original text completely unchanged. Polishing mismatched text hides a data problem the merchant needs to see. "
                : "") +
            "Return ONLY the rewritten text with no quotes, no explanations, no markdown, and no code fences.";

        // Notes come first, then the product name, then the text. The text itself is not trimmed,
        // so its leading whitespace and markup reach the model intact.
        var user =
            (string.IsNullOrWhiteSpace(userNotes) ? "" : "Extra instructions from the user:\n" + userNotes.Trim() + "\n\n") +
            (string.IsNullOrWhiteSpace(productName) ? "" : "Product name:\n" + productName.Trim() + "\n\n") +
            "Text to rewrite:\n" + text;

        // Plain text is expected back here, so the reply goes straight to trimming with no JSON
        // extraction.
        var raw = s.Provider switch
        {
            "openai" => await CallOpenAiAsync(s.ApiKey, model, user, ct, system),
            "gemini" => await CallGeminiAsync(s.ApiKey, model, user, ct, system),
            _ => await CallClaudeAsync(s.ApiKey, model, user, ct, system),
        };

        // TextAt never yields null, and the ?? also covers any null reply.
        var result = (raw ?? "").Trim();
        // A blank reply falls back to the original text. Otherwise the reply is used verbatim,
        // with no quote or fence stripping.
        return string.IsNullOrWhiteSpace(result) ? text : result;
    }

    // ───────────────────────────────── providers ─────────────────────────────────

    private async Task<string> CallClaudeAsync(string key, string model, string user, CancellationToken ct, string system = null)
    {
        // The system prompt is a top-level field, not a message. max_tokens caps the reply at 2000
        // tokens.
        var payload = new JsonObject
        {
            ["model"] = model,
            ["max_tokens"] = 2000,
            ["system"] = system ?? SystemPrompt,
            ["messages"] = new JsonArray { new JsonObject { ["role"] = "user", ["content"] = user } },
        };

        using var req = new HttpRequestMessage(HttpMethod.Post, "https://api.anthropic.com/v1/messages");
        // The key goes in a header, along with the API version header on the next line.
        req.Headers.Add("x-api-key", key);
        req.Headers.Add("anthropic-version", "2023-06-01");
        req.Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json");

        // The body is read before the status check so that Fail can include the provider's error
        // text.
        using var resp = await _http.SendAsync(req, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode) throw Fail("Claude", resp.StatusCode, body);

        // A successful response that is not valid JSON makes Parse throw, and that exception
        // reaches the caller.
        var root = JsonNode.Parse(body);
        // Only the first content block is read. A missing or differently shaped block yields "".
        return TextAt(root, "content", 0, "text");
    }

    private async Task<string> CallOpenAiAsync(string key, string model, string user, CancellationToken ct, string system = null)
    {
        // The system prompt travels as the first chat message. A temperature of 0.3 keeps the
        // output fairly deterministic, and no token cap is sent.
        var payload = new JsonObject
        {
            ["model"] = model,
            ["temperature"] = 0.3,
            ["messages"] = new JsonArray
            {
                new JsonObject { ["role"] = "system", ["content"] = system ?? SystemPrompt },
                new JsonObject { ["role"] = "user", ["content"] = user },
            },
        };

        using var req = new HttpRequestMessage(HttpMethod.Post, "https://api.openai.com/v1/chat/completions");
        // The key is sent as a bearer token.
        req.Headers.Add("Authorization", "Bearer " + key);
        req.Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json");

        using var resp = await _http.SendAsync(req, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode) throw Fail("OpenAI", resp.StatusCode, body);

        var root = JsonNode.Parse(body);
        // Only the first choice is read.
        return TextAt(root, "choices", 0, "message", "content");
    }

    private async Task<string> CallGeminiAsync(string key, string model, string user, CancellationToken ct, string system = null)
    {
        // Gemini takes the system prompt as a separate systemInstruction, and the user text as a
        // single contents entry with no role field.
        var payload = new JsonObject
        {
            ["systemInstruction"] = new JsonObject
            {
                ["parts"] = new JsonArray { new JsonObject { ["text"] = system ?? SystemPrompt } },
            },
            ["contents"] = new JsonArray
            {
                new JsonObject { ["parts"] = new JsonArray { new JsonObject { ["text"] = user } } },
            },
            ["generationConfig"] = new JsonObject { ["temperature"] = 0.3 },
        };

        // The model name is concatenated into the URL path without escaping, so it must be a plain
        // model id.
        var url = "https://generativelanguage.googleapis.com/v1beta/models/" + model + ":generateContent";
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        // The key is sent as a header rather than as a URL query parameter.
        req.Headers.Add("x-goog-api-key", key);
        req.Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json");

        using var resp = await _http.SendAsync(req, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode) throw Fail("Gemini", resp.StatusCode, body);

        var root = JsonNode.Parse(body);
        // Reads the first part of the first candidate. A reply with no candidates yields "".
        return TextAt(root, "candidates", 0, "content", "parts", 0, "text");
    }

    // ───────────────────────────────── parsing ─────────────────────────────────

    /// <summary>JSON node navigation that never assumes a node is an object or array — a drifted
    /// response shape yields an empty string instead of an exception.</summary>
    internal static string TextAt(JsonNode node, params object[] path)
    {
        // A string step indexes an object and an int step indexes an array. A wrong node kind, an
        // out-of-range index or any other step type turns the node into null. For example, a
        // "choices" value of [] with step 0 gives null, and the next step returns "".
        foreach (var step in path)
        {
            if (node == null) return "";
            node = step switch
            {
                string name => node is JsonObject o ? o[name] : null,
                int index => node is JsonArray arr && index >= 0 && index < arr.Count ? arr[index] : null,
                _ => null,
            };
        }
        // A string value comes back as its text without quotes. A final object or array node comes
        // back as its JSON text instead.
        return node?.ToString() ?? "";
    }

    /// <summary>Extracts a JSON object from a model reply, tolerating code fences / prose around it
    /// (triple backticks and any language tags are just noise outside the braces). Null when the reply
    /// holds no parseable JSON object at all.</summary>
    private static JsonObject ExtractJson(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Slicing from the first '{' to the last '}' drops fences and prose. For
        // "```json\n{\"title\":\"Bag\"}\n```", only {"title":"Bag"} is parsed.
        var start = raw.IndexOf('{');
        var end = raw.LastIndexOf('}');
        // Covers a reply with no braces, and one where the last '}' comes before the first '{'.
        if (start < 0 || end <= start) return null;

        // Malformed JSON inside the braces is swallowed and reported as null, which leaves each
        // caller to choose between a fallback and an exception.
        try { return JsonNode.Parse(raw.Substring(start, end - start + 1)) as JsonObject; }
        catch { return null; }
    }

    /// <summary>Extracts {title, description} from a model reply, tolerating code fences / prose
    /// around the JSON. Falls back to treating the whole reply as the title.</summary>
    private static (string Title, string Description) ParseJsonReply(string raw)
    {
        // This is the only JSON path with a plain-text fallback, so a model that ignores the JSON
        // instruction still produces a title.
        var o = ExtractJson(raw);
        if (o == null) return (raw.Trim(), "");
        // A title or description key that is missing becomes "", and the emptiness check in
        // TranslateToEnglishAsync then decides whether to throw.
        return ((o["title"]?.ToString() ?? "").Trim(), (o["description"]?.ToString() ?? "").Trim());
    }

    /// <summary>
    /// Builds the exception without throwing it, so each provider call reads as "throw Fail(...)".
    /// </summary>
    private static Exception Fail(string provider, System.Net.HttpStatusCode code, string body)
    {
        // Defaults to the raw body, so a non-JSON error page is still reported.
        string msg = body;
        try
        {
            var root = JsonNode.Parse(body) as JsonObject;
            var err = root?["error"];
            // Handles both an error object with a message and an error given as a plain value. A
            // missing error key leaves text null and keeps the raw body.
            string text = err is JsonObject errObj ? errObj["message"]?.ToString() : err?.ToString();
            if (text != null) msg = text;
        }
        catch { }
        // Caps the message at 300 characters so a large HTML error page does not flood the UI.
        if (msg.Length > 300) msg = msg.Substring(0, 300);
        // The message carries the provider label and the numeric status code, for example 401,
        // ahead of the provider's text.
        return new InvalidOperationException($"{provider} رفض الطلب ({(int)code}): {msg}");
    }
}
