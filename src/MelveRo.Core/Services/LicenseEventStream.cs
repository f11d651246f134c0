using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveRo.Core.Config;

namespace MelveRo.Core.Services;

/// <summary>
/// قناة الأحداث المباشرة من المنصة (SSE): تعطيل/تجميد = إغلاق فوري، صمت للأحداث.
/// </summary>
public sealed class LicenseEventStream
{
    /// <summary>
    /// The event stream stays open indefinitely, so the client has no timeout. Only the
    /// cancellation token ends a request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private CancellationTokenSource? _cts;

    /// <summary>تم التعطيل — كود ومبرر من المنصة.</summary>
    public event Action<string, string>? Revoked;

    /// <summary>طلب الفحص الشامل (تجميد/ترقية/تمديد) — نفّذ فحصاً فورياً.</summary>
    public event Action? Refreshed;

    /// <summary>حدث تشغيلي جديد (طلب/طلب ملغى/منتج منخفض/عميل/شحنة...) — يُعرض تنبيهاً محلياً.</summary>
    public event Action<StoreEventDto>? StoreEvent;

    /// <summary>صدر إصدار جديد لـMT Manager — فحص التحديث فوراً بدل انتظار الدورة.</summary>
    public event Action? UpdatePublished;

    public void Start(string key, string storeId)
    {
        // Cancelling the previous loop first keeps one running stream per instance.
        Stop();
        if (string.IsNullOrWhiteSpace(key)) return;
        _cts = new CancellationTokenSource();
        // The loop is not awaited. It runs until cancelled, or until a revoked or blocked event
        // arrives.
        _ = RunAsync(key, storeId ?? "", _cts.Token);
    }

    public void Stop()
    {
        // Errors from cancelling are ignored so Stop can always be called.
        try { _cts?.Cancel(); } catch { }
        _cts = null;
    }

    private async Task RunAsync(string key, string storeId, CancellationToken ct)
    {
        var baseUrl = LicenseConfig.ResolvePlatformBaseUrl();
        var url = baseUrl + "/api/v1/mt-store-manager/events?key=" + Uri.EscapeDataString(key)
                + "&storeId=" + Uri.EscapeDataString(storeId)
                + "&deviceId=" + Uri.EscapeDataString(DeviceId.Current);
        var attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Add("x-app-key", "YOUR_APP_KEY");
                req.Headers.Add("x-app-id", ServiceHost.Profile.AppId);
                req.Headers.Accept.ParseAdd("text/event-stream");
                // ResponseHeadersRead returns once headers arrive. Without it SendAsync would wait
                // for a body that never ends.
                using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                resp.EnsureSuccessStatusCode();
                // The counter resets only after a success status, so delays restart at 2.5 seconds
                // after a good connection.
                attempt = 0;
                await using var stream = await resp.Content.ReadAsStreamAsync(ct);
                using var reader = new StreamReader(stream);
                string? evt = null;
                while (!ct.IsCancellationRequested)
                {
                    var line = await reader.ReadLineAsync(ct);
                    // A null line means the server closed the stream. The loop falls through to
                    // the delay and reconnects.
                    if (line == null) break;
                    // A blank line ends an event and clears its name, so a following data line
                    // without an event line is ignored.
                    if (line.Length == 0) { evt = null; continue; }  // نهاية القالب
                    if (line.StartsWith(':')) continue;              // نبض التواصل
                    if (line.StartsWith("event:")) evt = line[6..].Trim();
                    else if (line.StartsWith("data:"))
                    {
                        // Each data line is handled on its own. Multi-line data is not joined.
                        var data = line[5..].Trim();
                        if (evt is "revoked" or "blocked")
                        {
                            Revoked?.Invoke(Field(data, "code"), Field(data, "reason"));
                            // This returns instead of reconnecting, so the stream stays closed
                            // until Start is called again.
                            return;
                        }
                        if (evt == "refresh") Refreshed?.Invoke();
                        // حدث التحديث: دالة منصّة واحدة تخدم كل التطبيقات — هذا التطبيق يفحص فوراً،
                        // والأحداث الموجَّهة لتطبيق آخر تُتجاهل عند التلقي بالذات
                        else if (evt == "update")
                        {
                            var app = AppOf(data);
                            // An event with no app field is treated as meant for this app.
                            if (app == "" || app == ServiceHost.Profile.AppId) UpdatePublished?.Invoke();
                        }
                        else if (evt == "store-event")
                        {
                            var msg = StoreEventDto.Parse(data);
                            if (msg is not null) StoreEvent?.Invoke(msg);
                        }
                    }
                }
                // الانقطاع دون orderly close (الخادم أعاد تشغيله/أُنهيت الوصلة بصمت):
                // لا نخرج — نكمل الدورة بالتراجع الأسّي لنعيد الاتصال
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                Logger.Log("بثّ أحداث الترخيص: انقطع، " + ex.Message);
            }
            // Cancellation during the delay exits the loop instead of reconnecting.
            attempt++;
            // تراجع أسّي مع عشوائية: 2.5 ثم 5 ثم 10 ثم 20 ثم يثبت عند 30 ثانية
            try { await Task.Delay(Backoff.For(attempt), ct); } catch { break; }
        }
    }

    private static string Field(string json, string name)
    {
        // Invalid JSON, a non-object or a missing field all yield "".
        try { return (JsonNode.Parse(json) as JsonObject)?[name]?.ToString() ?? ""; } catch { return ""; }
    }

    private static string AppOf(string json) => Field(json, "app");
}

/// <summary>
/// حدث تشغيلي من المنصة.
/// </summary>
public sealed record StoreEventDto(
    string Id, string Event, string Kind, string Severity,
    string EntityId, string Title, string Body, bool Silent, DateTime OccurredAt)
{
    /// <summary>
    /// The match is exact and case-sensitive.
    /// </summary>
    public bool IsCritical => Severity == "critical";

    /// <summary>هل يمكن فتح الكيان المرتبط مباشرة؟ (طلب/منتج/سلة/تقييم/عميل/شحنة)</summary>
    public bool CanOpen => Kind is "order" or "product" or "cart" or "review" or "customer" or "shipment";

    /// <summary>نص زر الفتح حسب النوع.</summary>
    public string OpenText => Kind switch
    {
        "order" => "افتح الطلب",
        "product" => "افتح المنتج",
        "cart" => "افتح السلة",
        "review" => "افتح التقييم",
        "customer" => "افتح العميل",
        "shipment" => "افتح الشحنة",
        _ => "",
    };

    public static StoreEventDto? Parse(string json)
    {
        try
        {
            var o = System.Text.Json.Nodes.JsonNode.Parse(json) as System.Text.Json.Nodes.JsonObject;
            if (o == null) return null;
            string S(string k) => o[k]?.ToString() ?? "";
            // An unparsable or missing time falls back to the local receive time.
            var ts = DateTime.TryParse(S("occurredAt"), out var dt) ? dt.ToLocalTime() : DateTime.Now;
            var id = S("id");
            // Events without an id are dropped.
            if (string.IsNullOrEmpty(id)) return null;
            // If "silent" is present but not a JSON boolean, GetValue throws and the whole event
            // is dropped.
            return new StoreEventDto(id, S("event"), S("kind"), S("severity"), S("entityId"),
                S("title"), S("body"), o["silent"]?.GetValue<bool>() ?? false, ts);
        }
        catch { return null; }
    }
}
