/*
 * Pairs the app with a Zid store through the platform server rather than a local sign-in flow,
 * then serves and renews the tokens that result. BeginConnect starts a background PairAsync run.
 * That run asks the server for a code, opens the approval page in the browser and polls the status
 * endpoint until the pairing is approved, rejected, expired, consumed, cancelled or out of time.
 * An approved status becomes a TokenSet through Adopt, is saved through TokenStore and is
 * announced by the Connected event. Renewals go back to the server's token endpoint with the saved
 * store id and device token. The token set, pairing cancellation source and license key are
 * instance state shared by every method.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveRo.Core.Abstractions;
using MelveRo.Core.Config;
using MelveRo.Core.Models;
using MelveRo.Core.Services;
using MelveRo.Zid.Api;

namespace MelveRo.Zid.Auth;

/// <summary>
/// الربط عن طريق زد كلاود، من غير Client ID/Secret و من غير خادم محلّي.
///
/// التطبيق بيطلب <c>/api/v1/zid-app/pair/start</c> فيرجع له كود ورابط، والمستخدم
/// يوافق من لوحة زد، والحالة «تدور» لحد ما بنكمّل. في الآخر المنصّة بترجع له توكن
/// زد والتوكن بتاع الوصول سوا ومعاهم كود الترخيص في الجواب الواحد.
///
/// كل تجديد بيرجع على الخادم.
/// </summary>
public sealed class ZidAuthBroker : IAuthBroker, IKeyClaimingBroker
{
    /// <summary>
    /// Holds one parsed status reply. Missing JSON fields arrive as empty strings, and the expiry
    /// comes from ParseExpiry.
    /// </summary>
    private sealed record PairStatus(
        string State,
        string Message,
        string StoreId,
        string StoreName,
        string Authorization,
        string AccessToken,
        string DeviceToken,
        string LicenseKey,
        DateTime ExpiresAtUtc);

    private const string PairBase = "/api/v1/zid-app/pair";
    /// <summary>
    /// Total time allowed for one pairing attempt, counted from when the code is received, not from
    /// when BeginConnect is called.
    /// </summary>
    private static readonly TimeSpan PairTimeout = TimeSpan.FromMinutes(10);

    /// <summary>
    /// بيركّب الرابط الكامل من عنوان المنصّة الأساسي والمسار.
    /// </summary>
    private static string Url(string path) => $"{LicenseConfig.ResolvePlatformBaseUrl()}{path}";

    /// <summary>
    /// Shared client for every platform call. Url builds each full address, so requests do not rely
    /// on a base address set on this client.
    /// </summary>
    private readonly HttpClient _http;
    private readonly TokenStore _store = new();

    /// <summary>
    /// Current tokens, loaded from disk at construction and null when nothing was saved or after
    /// Disconnect. Every public read goes through this field.
    /// </summary>
    private TokenSet? _tokens;
    /// <summary>
    /// Cancellation source of the newest pairing run. Replacing it after cancelling ensures that at
    /// most one run keeps polling and raising events.
    /// </summary>
    private CancellationTokenSource? _pairing;
    /// <summary>
    /// License key handed out by the server during pairing or renewal, or claimed later. It is kept
    /// in memory only and is never written to the token store.
    /// </summary>
    private string? _licenseKey;

    public ZidAuthBroker(HttpClient http)
    {
        _http = http;
        _tokens = _store.Load();
    }

    public bool IsConnected => _tokens?.HasTokens ?? false;
    public string? StoreName => _tokens?.StoreName;
    public DateTime? ExpiresAtUtc => _tokens?.ExpiresAtUtc;
    public bool TokenFromServer => true;

    public string? SuggestedLicenseKey =>
        !string.IsNullOrWhiteSpace(_licenseKey) ? _licenseKey : null;

    public event Action? Connected;
    public event Action<string>? ConnectFailed;

    public void BeginConnect()
    {
        // Cancelling first makes an earlier run end quietly through its OperationCanceledException
        // handler, so it raises no failure event.
        _pairing?.Cancel();
        _pairing = new CancellationTokenSource();
        // Fire-and-forget: PairAsync catches its own exceptions, and callers learn the outcome
        // only through Connected or ConnectFailed.
        _ = PairAsync(_pairing.Token);
    }

    private async Task PairAsync(CancellationToken ct)
    {
        try
        {
            var start = await StartPairingAsync(ct);
            if (start is null)
            {
                ConnectFailed?.Invoke("تعذّر بدء الربط. تأكّد من الاتصال بالإنترنت وحاول تاني.");
                return;
            }

            var (code, secret, pairUrl, interval) = start.Value;
            OpenBrowser(pairUrl);

            var deadline = DateTime.UtcNow + PairTimeout;
            // The server's suggested interval is bounded to 2 to 30 seconds. For example, 1
            // becomes 2, 45 becomes 30, and the default of 3 stays 3.
            var delay = TimeSpan.FromSeconds(Math.Clamp(interval, 2, 30));

            while (!ct.IsCancellationRequested && DateTime.UtcNow < deadline)
            {
                // Waiting before the first poll gives the user time to act in the browser. A
                // cancellation during the delay throws and ends the run.
                await Task.Delay(delay, ct);

                var status = await PollAsync(code, secret, ct);
                // A null status covers network errors, non-success codes other than 404, and
                // replies without a status field. These are treated as transient, so polling goes
                // on.
                if (status is null) continue;

                switch (status.State)
                {
                    case "approved":
                        Adopt(status);
                        Connected?.Invoke();
                        return;
                    case "failed":
                        ConnectFailed?.Invoke(status.Message.Length > 0
                            ? status.Message
                            : "زد رفضت الربط. جرّب تاني من لوحة زد.");
                        return;
                    case "expired":
                        ConnectFailed?.Invoke("انتهت مهلة الربط. اضغط «اربط متجرك» من جديد.");
                        return;
                    case "consumed":
                        ConnectFailed?.Invoke("كود الربط اتستخدم قبل كده. اضغط «اربط متجرك» من جديد.");
                        return;
                    // anything else: still waiting, keep polling
                }
            }

            // When the token was cancelled, a newer BeginConnect or a Disconnect has taken over,
            // so no timeout message is raised.
            if (!ct.IsCancellationRequested)
                ConnectFailed?.Invoke("انتهت مهلة الربط. اضغط «اربط متجرك» من جديد.");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Logger.Log("فشل ربط زد: " + ex.Message);
            ConnectFailed?.Invoke("حصل خطأ أثناء الربط. حاول تاني.");
        }
    }

    private async Task<(string Code, string Secret, string PairUrl, int Interval)?> StartPairingAsync(
        CancellationToken ct)
    {
        try
        {
            var body = new JsonObject
            {
                ["deviceId"] = DeviceId.Current,
                ["deviceName"] = DeviceId.Name,
            };
            // Sends the device id and name so the server can tie the pairing to this machine.
            using var resp = await _http.PostAsJsonAsync(Url($"{PairBase}/start"), body, ct);
            if (!resp.IsSuccessStatusCode) return null;

            var o = JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct));
            var code = o?["code"]?.ToString() ?? "";
            var secret = o?["secret"]?.ToString() ?? "";
            var pairUrl = o?["pairUrl"]?.ToString() ?? "";
            // All three values are needed to poll and to show the approval page. If any is
            // missing, the start counts as failed.
            if (code.Length == 0 || secret.Length == 0 || pairUrl.Length == 0)
                return null;

            // A missing pollIntervalSec falls back to 3 seconds. A value that cannot be read as an
            // int throws and ends up as null through the catch below.
            var interval = o?["pollIntervalSec"]?.GetValue<int?>() ?? 3;
            return (code, secret, pairUrl, interval);
        }
        catch (Exception ex)
        {
            Logger.Log("تعذّر بدء اقتران زد: " + ex.Message);
            return null;
        }
    }

    private async Task<PairStatus?> PollAsync(string code, string secret, CancellationToken ct)
    {
        try
        {
            var url = Url($"{PairBase}/status?code={Uri.EscapeDataString(code)}"
                            + $"&secret={Uri.EscapeDataString(secret)}");

            using var resp = await _http.GetAsync(url, ct);
            // A 404 means the server does not know the code and secret. It is turned into a
            // terminal failed status so the loop stops instead of polling until the deadline.
            if (resp.StatusCode == HttpStatusCode.NotFound)
                return new PairStatus("failed", "كود الربط مش صالح.", "", "", "", "", "", "", default);
            if (!resp.IsSuccessStatusCode) return null;

            var o = JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct));
            var state = o?["status"]?.ToString() ?? "";
            if (state.Length == 0) return null;

            return new PairStatus(
                state,
                o?["message"]?.ToString() ?? "",
                o?["storeId"]?.ToString() ?? "",
                o?["storeName"]?.ToString() ?? "",
                o?["authorization"]?.ToString() ?? "",
                o?["accessToken"]?.ToString() ?? "",
                o?["deviceToken"]?.ToString() ?? "",
                o?["licenseKey"]?.ToString() ?? "",
                ParseExpiry(o?["expiresAt"]?.ToString()));
        }
        catch (OperationCanceledException) { throw; }
        catch { return null; }
    }

    private void Adopt(PairStatus s)
    {
        // The reply's authorization value is stored as the access token and its accessToken value
        // as the refresh token. GetTokensAsync and ForceRefreshAccessTokenAsync use the same
        // mapping.
        _tokens = new TokenSet
        {
            AccessToken = s.Authorization,
            RefreshToken = s.AccessToken,
            TokenType = "Bearer",
            ExpiresAtUtc = s.ExpiresAtUtc,
            StoreId = s.StoreId,
            StoreName = s.StoreName,
            DeviceToken = s.DeviceToken,
            FromServer = true,
        };
        _licenseKey = s.LicenseKey;
        _store.Save(_tokens);
    }

    public void Disconnect()
    {
        // Cancelling stops an ongoing pairing, so a late approval cannot reconnect the store after
        // the user disconnected.
        _pairing?.Cancel();
        _tokens = null;
        _store.Clear();
    }

    public Task<ZidApiClient.ZidTokens> GetTokensAsync(CancellationToken ct = default)
    {
        if (_tokens?.HasTokens != true)
            throw new InvalidOperationException("المتجر مش مربوط. اربط متجرك من الإعدادات أولًا.");

        // Returns the stored values without any network call. The expiry is not checked here.
        return Task.FromResult(new ZidApiClient.ZidTokens(
            _tokens.AccessToken, _tokens.RefreshToken, _tokens.StoreId ?? ""));
    }

    /// <summary>
    /// لو مفيش مفتاح ترخيص محفوظ، بنسأل المنصّة هل فيه مفتاح مربوط بالتوكن ده ولا لأ.
    /// </summary>
    public async Task RefreshSuggestedKeyAsync(CancellationToken ct = default)
    {
        // A key that is already held, whether from pairing, renewal or an earlier claim, is never
        // replaced here.
        if (!string.IsNullOrWhiteSpace(_licenseKey)) return;
        var tokens = _tokens;
        if (tokens?.HasTokens != true) return;

        try
        {
            // May return null. SuggestedLicenseKey maps null or whitespace to null, so a failed
            // claim is tried again on the next call.
            _licenseKey = await MelveRo.Core.ServiceHost.License.TryClaimKeyAsync(
                               tokens.AccessToken, tokens.RefreshToken);
        }
        catch { /* swallow failures so a transient error does not kill the caller task */ }
    }

    public Task<string> GetValidAccessTokenAsync(CancellationToken ct = default)
    {
        if (_tokens?.HasTokens != true)
            throw new InvalidOperationException("المتجر مش مربوط. اربط متجرك من الإعدادات أولًا.");

        // Returns the stored token even when it is past its expiry. A new one comes only from
        // ForceRefreshAccessTokenAsync.
        return Task.FromResult(_tokens.AccessToken);
    }

    public async Task<bool> ForceRefreshAccessTokenAsync(CancellationToken ct = default)
    {
        // Reading the field into a local keeps this method on one token set even if Disconnect or
        // a pairing replaces the field while awaiting.
        var tokens = _tokens;
        if (tokens?.HasTokens != true) return false;

        var storeId = tokens.StoreId ?? "";
        var deviceToken = tokens.DeviceToken ?? "";
        // Renewal needs the store id and device token saved from pairing. Without both, it reports
        // false and does not call the server.
        if (storeId.Length == 0 || deviceToken.Length == 0) return false;

        try
        {
            var url = Url($"{PairBase}/token?storeId={Uri.EscapeDataString(storeId)}"
                            + $"&deviceToken={Uri.EscapeDataString(deviceToken)}");

            using var resp = await _http.GetAsync(url, ct);
            if (!resp.IsSuccessStatusCode) return false;

            var o = JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct));
            var authorization = o?["authorization"]?.ToString() ?? "";
            var accessToken = o?["accessToken"]?.ToString() ?? "";
            if (authorization.Length == 0 || accessToken.Length == 0) return false;

            var lic = o?["licenseKey"]?.ToString();
            // An empty or missing licenseKey in the reply leaves the current key as it is.
            if (!string.IsNullOrEmpty(lic)) _licenseKey = lic;

            // Only the two token values and the expiry change. The store id, store name and device
            // token are copied from the earlier set.
            _tokens = new TokenSet
            {
                AccessToken = authorization,
                RefreshToken = accessToken,
                TokenType = "Bearer",
                ExpiresAtUtc = ParseExpiry(o?["expiresAt"]?.ToString()),
                StoreId = tokens.StoreId,
                StoreName = tokens.StoreName,
                DeviceToken = tokens.DeviceToken,
                FromServer = true,
            };
            _store.Save(_tokens);
            return true;
        }
        catch (Exception ex)
        {
            Logger.Log("تعذّر تجديد توكن زد: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// بياخد توكن جاهز من الخادم، بيحفظه، وبيبلّغ إن المتجر اتربط.
    /// </summary>
    public void AdoptServerToken(string accessToken, DateTime expiresAtUtc, string storeName)
    {
        // التوكن الجاهز بيجي في صورة "accessToken|refreshToken|storeId".
        var parts = (accessToken ?? "").Split('|');
        // "a|b|c" yields three parts and is accepted. "a|b" is logged and ignored, leaving the
        // current tokens as they were. Parts after the third are dropped.
        if (parts.Length < 3)
        {
            Logger.Log("توكن خادم لزد بشكل غير متوقّع، الربط اتلغى.");
            return;
        }

        _tokens = new TokenSet
        {
            AccessToken = parts[0],
            RefreshToken = parts[1],
            TokenType = "Bearer",
            ExpiresAtUtc = expiresAtUtc,
            StoreId = parts[2],
            StoreName = storeName ?? "",
            FromServer = true,
        };
        _store.Save(_tokens);

        Connected?.Invoke();
    }

    public void SetStoreName(string name)
    {
        // A blank name or a missing token set leaves everything unchanged, and a valid name is
        // trimmed before it is saved.
        if (_tokens == null || string.IsNullOrWhiteSpace(name)) return;
        _tokens.StoreName = name.Trim();
        _store.Save(_tokens);
    }

    /// <summary>
    /// Always returns null, whatever tokens are held.
    /// </summary>
    public (string Access, string Refresh, DateTime ExpiresUtc)? TokensForPublish() => null;

    private static void OpenBrowser(string url)
    {
        try
        {
            // UseShellExecute hands the URL to the system's default handler. If that fails, the
            // error is only logged and polling still goes on.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Logger.Log("تعذّر فتح المتصفّح لربط زد: " + ex.Message);
        }
    }

    private static DateTime ParseExpiry(string? raw)
    {
        // A time without an offset is read as UTC, and the result is always UTC.
        if (DateTime.TryParse(raw, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d))
            return d;

        // A null, empty or unreadable expiry gives a value one year after now.
        return DateTime.UtcNow.AddYears(1);
    }
}
