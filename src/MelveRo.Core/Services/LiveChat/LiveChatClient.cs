using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace MelveRo.Core.Services.LiveChat;

/// <summary>عميل قناة بيانات برنامج المحادثات. بلا تحديث دوري: قراءات عند الحاجة + قناة لحظية تدفع
/// الرسائل والحالة فور وصولها. الذهاب: POST.</summary>
public sealed class LiveChatClient
{
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly HttpClient _http;
    public string BaseUrl { get; private set; }

    /// <summary>رمز الترخيص (Bearer) — يُرفق في HTTP والقناة اللحظية.</summary>
    private string _licenseToken = "";

    public void SetLicenseToken(string token)
    {
        _licenseToken = (token ?? "").Trim();
        // يُحذف الرأس القديم أولاً — الفراغ = بلا رأس.
        _http.DefaultRequestHeaders.Remove("Authorization");
        if (!string.IsNullOrEmpty(_licenseToken))
            _http.DefaultRequestHeaders.Add("Authorization", $"Bearer {_licenseToken}");
    }

    /// <summary>اسم الوكيل الحالي (يُرسل عند السحب).</summary>
    private string _agentName = "وكيل";
    /// <summary>يحفظ هوية الوكيل الحالي (السحب ينسّب بها).</summary>
    public void SetAgentIdentity(string agentId, string name, bool supervisor)
    {
        _agentId = agentId;
        _agentName = string.IsNullOrWhiteSpace(name) ? "وكيل" : name;
        _agentSupervisor = supervisor;
    }

    public event Action Changed; // تغيّرت البيانات (من قناة المحادثات اللحظية) — يُعاد تحميل القائمة/الرسائل
    /// <summary>حالة القناة اللحظية (متصلة/منقطعة).</summary>
    public event Action<bool> RealtimeState;
    /// <summary>الحدث الخام (يشمل الكتابة والحضور)؛ <see cref="Changed"/> يبقى حدث التغيّر العام.</summary>
    public event Action<string, JsonNode> Event;

    public LiveChatClient()
    {
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        BaseUrl = LiveChatConfig.Load().BaseUrl;
    }

    public void SetBaseUrl(string url)
    {
        BaseUrl = url.TrimEnd('/');
        LiveChatConfig.Save(new LiveChatConfig { BaseUrl = BaseUrl });
        RestartRealtime(); // العنوان تغيّر → أعِد ربط القناة اللحظية
    }

    public async Task<ChatStatus> GetStatusAsync(CancellationToken ct = default) =>
        await GetAsync<ChatStatus>("/api/status", ct);

    public async Task<WidgetSettings> GetWidgetSettingsAsync(CancellationToken ct = default) =>
        await GetAsync<WidgetSettings>("/api/widget-settings", ct) ?? new WidgetSettings();

    public async Task SetWidgetEnabledAsync(bool enabled, CancellationToken ct = default)
    {
        var content = new StringContent(JsonSerializer.Serialize(new { enabled }), Encoding.UTF8, "application/json");
        using var resp = await _http.PostAsync(BaseUrl + "/api/widget-settings", content, ct); resp.EnsureSuccessStatusCode();
    }

    /// <summary>يضبط طريقة التواصل خارج أوقات العمل (clickup/email/delay) — لحظي.</summary>
    public async Task SetWidgetOfflineModeAsync(string mode, CancellationToken ct = default)
    {
        var content = new StringContent(JsonSerializer.Serialize(new { offlineMode = mode }), Encoding.UTF8, "application/json");
        using var resp = await _http.PostAsync(BaseUrl + "/api/widget-settings", content, ct); resp.EnsureSuccessStatusCode();
    }

    public async Task<List<ChatConversation>> GetConversationsAsync(CancellationToken ct = default) =>
        await GetAsync<List<ChatConversation>>("/api/conversations", ct) ?? new();

    public async Task<MessagesResult> GetMessagesAsync(string convId, long? before = null, long? after = null,
        long? around = null, int limit = 40, CancellationToken ct = default)
    {
        string q = $"?limit={limit}";
        if (before is { } b) q += $"&before={b}";
        if (after is { } a) q += $"&after={a}";
        if (around is { } ar) q += $"&around={ar}"; // نوافذ حول رسالة معيّنة (الأقدم/الأحدث/القفز بعيداً)
        return await GetAsync<MessagesResult>($"/api/conversations/{convId}/messages{q}", ct);
    }

    public async Task<List<ChatVisitor>> GetVisitorsAsync(CancellationToken ct = default) =>
        (await GetAsync<VisitorsResult>("/api/visitors", ct))?.Visitors ?? new();

    /// <summary>يفتح محادثة من زائر نشط.</summary>
    public async Task<ChatConversation> OpenVisitorAsync(string threadId, string name, CancellationToken ct = default)
    {
        var content = new StringContent(JsonSerializer.Serialize(new { name }), Encoding.UTF8, "application/json");
        using var resp = await _http.PostAsync(BaseUrl + $"/api/visitors/{Uri.EscapeDataString(threadId)}/open", content, ct);
        resp.EnsureSuccessStatusCode();
        return JsonSerializer.Deserialize<ChatConversation>(await resp.Content.ReadAsStringAsync(ct), Json);
    }

    public async Task<List<SearchHit>> SearchMessagesAsync(string query, CancellationToken ct = default) =>
        (await GetAsync<SearchResult>($"/api/search?q={Uri.EscapeDataString(query)}", ct))?.Results ?? new();

    public async Task SendAsync(string convId, string text, string replyTo = null, string replySnippet = null, CancellationToken ct = default)
    {
        var obj = new JsonObject { ["text"] = text };
        if (!string.IsNullOrEmpty(replyTo)) obj["replyTo"] = replyTo;       // رد باقتباس
        if (!string.IsNullOrEmpty(replySnippet)) obj["replySnippet"] = replySnippet;
        var content = new StringContent(obj.ToJsonString(), Encoding.UTF8, "application/json");
        using var resp = await _http.PostAsync(BaseUrl + $"/api/conversations/{convId}/send", content, ct);
        resp.EnsureSuccessStatusCode();
    }

    public async Task SetConversationStatusAsync(string convId, string status, CancellationToken ct = default)
    {
        var content = new StringContent(JsonSerializer.Serialize(new { status }, Json), Encoding.UTF8, "application/json");
        using var resp = await _http.PostAsync(BaseUrl + $"/api/conversations/{convId}/status", content, ct);
        resp.EnsureSuccessStatusCode();
    }

    public async Task<List<ChatAgent>> GetAgentsAsync(CancellationToken ct = default) =>
        await GetAsync<List<ChatAgent>>("/api/agents", ct) ?? new();

    public async Task AssignAsync(string convId, string agentId, string agentName, CancellationToken ct = default)
    {
        var content = new StringContent(new JsonObject { ["agentId"] = agentId, ["agentName"] = agentName }.ToJsonString(),
            Encoding.UTF8, "application/json");
        using var resp = await _http.PostAsync(BaseUrl + $"/api/conversations/{convId}/assign", content, ct);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>سحب محادثة للوكيل الحالي — تنسيبها لهويته.</summary>
    public Task ClaimAsync(string convId, CancellationToken ct = default) => AssignAsync(convId, _agentId, _agentName, ct);

    /// <summary>بايتات مرفق المحادثة من الخادم — null عند الفشل.</summary>
    public async Task<byte[]> GetMediaBytesAsync(string mediaFile, CancellationToken ct = default)
    {
        try
        {
            using var resp = await _http.GetAsync(BaseUrl + "/api/media/" + Uri.EscapeDataString(mediaFile), ct);
            return resp.IsSuccessStatusCode ? await resp.Content.ReadAsByteArrayAsync(ct) : null;
        }
        catch { return null; }
    }

    // ---- قبل الرد: ملاحظات داخلية + ربط سلة ----
    public async Task<List<ChatNote>> GetNotesAsync(string convId, CancellationToken ct = default) =>
        await GetAsync<List<ChatNote>>($"/api/conversations/{convId}/notes", ct) ?? new();

    public async Task<ChatNote> AddNoteAsync(string convId, string text, CancellationToken ct = default)
    {
        var content = new StringContent(JsonSerializer.Serialize(new { text }, Json), Encoding.UTF8, "application/json");
        using var resp = await _http.PostAsync(BaseUrl + $"/api/conversations/{convId}/notes", content, ct);
        resp.EnsureSuccessStatusCode();
        return JsonSerializer.Deserialize<ChatNote>(await resp.Content.ReadAsStringAsync(ct), Json);
    }

    /// <summary>يربط المحادثة بعميل سلة.</summary>
    public async Task LinkSallaAsync(string convId, string sallaCustomerId, string name, string phone,
        CancellationToken ct = default)
    {
        var content = new StringContent(JsonSerializer.Serialize(new { sallaCustomerId, name, phone }, Json),
            Encoding.UTF8, "application/json");
        using var resp = await _http.PostAsync(BaseUrl + $"/api/conversations/{convId}/salla", content, ct);
        resp.EnsureSuccessStatusCode();
    }

    private async Task<T> GetAsync<T>(string path, CancellationToken ct)
    {
        using var resp = await _http.GetAsync(BaseUrl + path, ct);
        resp.EnsureSuccessStatusCode();
        return JsonSerializer.Deserialize<T>(await resp.Content.ReadAsStringAsync(ct), Json);
    }

    // ---------- القناة اللحظية ----------
    private CancellationTokenSource _wsCts;
    private ClientWebSocket _ws;
    /// <summary>هوية الوكيل الحالية.</summary>
    private string _agentId;
    /// <summary>هل الوكيل الحالي مشرف.</summary>
    private bool _agentSupervisor;

    // حدّ أعلى لحجم رسالة واردة — أوسع من أيّ رسالة شرعية.
    private const int MaxFrameChars = 512 * 1024;

    public string CurrentAgentId => _agentId;
    public bool IsSupervisor => _agentSupervisor;

    /// <summary>يعيد ضبط قناة الوكيل اللحظية (بعد تغيير العنوان/الرمز) — يعيد الاتصال بمهل متدرّجة في الخلفية.</summary>
    public void RestartRealtime()
    {
        _wsCts?.Cancel();
        _wsCts = new CancellationTokenSource();
        _ = RunRealtimeAsync(_wsCts.Token);
    }

    private async Task RunRealtimeAsync(CancellationToken ct)
    {
        string wsUrl = BaseUrl.Replace("https://", "wss://").Replace("http://", "ws://") + "/agent-ws";
        if (!string.IsNullOrEmpty(_licenseToken)) wsUrl += $"?token={Uri.EscapeDataString(_licenseToken)}";
        int attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var ws = new ClientWebSocket();
                await ws.ConnectAsync(new Uri(wsUrl), ct);
                _ws = ws;
                attempt = 0;
                RealtimeState?.Invoke(true);
                var buf = new byte[8192];
                var utf8 = Encoding.UTF8.GetDecoder();   // حرف مقسوم بين قطعتين يتفكّ صح
                var chars = new char[Encoding.UTF8.GetMaxCharCount(buf.Length)];
                while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
                {
                    var sb = new StringBuilder();
                    WebSocketReceiveResult r;
                    do
                    {
                        r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), ct);
                        if (r.MessageType == WebSocketMessageType.Close) break;
                        sb.Append(chars, 0, utf8.GetChars(buf, 0, r.Count, chars, 0, r.EndOfMessage));
                    } while (!r.EndOfMessage);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    if (sb.Length == 0) continue;
                    if (sb.Length > MaxFrameChars) { Logger.Log($"محادثات: رسالة أكبر من الحدّ ({sb.Length} حرف)، تم تجاهلها."); continue; }
                    string evName = "";
                    try
                    {
                        // خطأ التحليل أو المعالج يُعالج محلياً ولا يقطع الاتصال.
                        var node = JsonNode.Parse(sb.ToString());
                        evName = node?["event"]?.ToString() ?? "";
                        Event?.Invoke(evName, node?["data"]);
                    }
                    catch { /* حدث غير صالح — تجاهل */ }
                    if (evName is "" or "message" or "conversation") Changed?.Invoke(); // الكتابة/الحضور ليست تغيّر بيانات
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                if (attempt == 0) Logger.Log($"محادثات: انقطع الاتصال اللحظي، {ex.Message}");
            }
            finally { if (!ct.IsCancellationRequested) _ws = null; }   // الملغية: الـ socket بقى ملك الحلقة الجديدة
            // انقطاع طبيعي أو بخطأ — أخبر الطبقة الأعلى بالإغلاق.
            RealtimeState?.Invoke(false);
            attempt++;
            try { await Task.Delay(BackoffFor(attempt), ct); }
            catch { break; }
        }
    }

    /// <summary>مهلة إعادة الاتصال — عبر <see cref="Backoff"/>.</summary>
    private static TimeSpan BackoffFor(int attempt) => Backoff.For(attempt);

    /// <summary>يرسل حدثاً من الوكيل عبر القناة اللحظية (الكتابة) — بلا انتظار جواب.</summary>
    public async Task SendWsAsync(JsonObject payload)
    {
        var ws = _ws;
        if (ws is not { State: WebSocketState.Open }) return;
        try
        {
            var bytes = Encoding.UTF8.GetBytes(payload.ToJsonString());
            await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch { /* يعاد الاتصال في الدورة التالية */ }
    }

    /// <summary>يفكّ ترميز مرفق dataURL إلى بايتات (للحفظ المحلي والعرض الداخلي).</summary>
    public static byte[] DecodeDataUrl(string dataUrl)
    {
        if (string.IsNullOrEmpty(dataUrl)) return null;
        int comma = dataUrl.IndexOf("base64,", StringComparison.Ordinal);
        if (comma < 0) return null;
        try { return Convert.FromBase64String(dataUrl[(comma + 7)..]); }
        catch { return null; }
    }
}
