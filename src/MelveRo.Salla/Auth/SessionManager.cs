using System;
using System.Threading;
using System.Threading.Tasks;
using MelveRo.Core;
using MelveRo.Core.Abstractions;
using MelveRo.Core.Models;
using MelveRo.Core.Services;

namespace MelveRo.Salla.Auth
{
    /// <summary>
    /// Owns the lifecycle of the merchant connection: connect, store tokens and auto-refresh.
    ///
    /// A server-issued token (FromServer) is not refreshed through OAuth; when it expires it is
    /// renewed from the licensing server using the saved license key.
    /// </summary>
    public sealed class SessionManager : IAuthBroker, IKeyClaimingBroker
    {
        private readonly TokenStore _store;
        private readonly OAuthService _oauth;
        private readonly CallbackServer _callback;
        private readonly SemaphoreSlim _refreshLock = new(1, 1);

        private TokenSet? _tokens;
        private string? _expectedState;
        public event Action? Connected;
        public event Action<string>? ConnectFailed;

        public SessionManager(TokenStore store, OAuthService oauth, CallbackServer callback)
        {
            _store = store;
            _oauth = oauth;
            _callback = callback;
            _tokens = _store.Load();
            _callback.CodeReceived += OnCodeReceivedAsync;
            _callback.AuthFailed += OnAuthFailed;
        }

        private void OnAuthFailed(string error, string desc)
        {
            Logger.Log($"فشل تفويض OAuth: {error}، {desc}");

            // A backend-proxied app links ONCE, server-side. If the merchant is already
            // connected, the automatic store-webhook flow can return the SAME single-use
            // link to a second window, and Salla rejects that second attempt with
            // "العنصر الذي تبحث عنه غير متوفر" — even though the app is fully authorised.
            // Presenting that as an error is actively wrong, so recognise the signature:
            //   already connected + the consumed-link shape (error=invalid_request, no
            //   description) => the app IS installed. Tell the merchant the truth instead
            //   of showing a "not available" that implies something is missing.
            if (IsConnected && CallbackServer.IsConsumedLinkError(error, desc))
            {
                ConnectFailed?.Invoke(
                    $"متجرك مربوط بالفعل ✅|" +
                    $"المتجر «{StoreName ?? "المتجر"}» مربوط بالتطبيق ومفيش أي حاجة مطلوبة منك.\n\n" +
                    "رابط الموافقة صالح لمرة واحدة، فتكرار فتحه بيرجّع الخطأ ده من سلة.");
                return;
            }

            var (title, body, raw) = CallbackServer.Describe(error, desc);
            ConnectFailed?.Invoke($"{title}|{body}" + (string.IsNullOrWhiteSpace(raw) ? "" : Environment.NewLine + Environment.NewLine + raw));
        }

        /// <summary>True if we hold usable tokens (maybe expired — refresh on demand).</summary>
        public bool IsConnected => _tokens?.HasTokens == true;
        public string? StoreName => _tokens?.StoreName;
        public DateTime? ExpiresAtUtc => _tokens?.ExpiresAtUtc;

        /// <summary>True when the held token came from a backend, not the app's own OAuth.</summary>
        public bool TokenFromServer => _tokens?.FromServer == true;

        /// <summary>
        /// The self-issued tokens that can be published to the licensing backend.
        /// Null when there are no tokens, the tokens came from the server, or there is
        /// no refresh token.
        /// </summary>
        public (string Access, string Refresh, DateTime ExpiresUtc)? TokensForPublish()
        {
            var t = _tokens;
            if (t == null || !t.HasTokens || t.FromServer || string.IsNullOrWhiteSpace(t.RefreshToken))
                return null;
            return (t.AccessToken, t.RefreshToken, t.ExpiresAtUtc);
        }

        public void BeginConnect()
        {
            _expectedState = Guid.NewGuid().ToString("N");
            _oauth.OpenAuthorize(_expectedState);
        }

        private async Task OnCodeReceivedAsync(string code, string state)
        {
            try
            {
                // ربط بدأ من التطبيق يقبل كوده هو بس: كود بـ state تاني مايتبدّلش.
                if (_expectedState != null && !string.Equals(state, _expectedState, StringComparison.Ordinal))
                {
                    Logger.Log("تم رفض كود ربط بـ state غير مطابق.");
                    ConnectFailed?.Invoke("رابط الموافقة ده مش من طلب الربط الحالي. اضغط «ربط» من جديد.");
                    return;
                }

                var set = await _oauth.ExchangeCodeAsync(code);
                _tokens = set;
                _store.Save(set);
                _expectedState = null;
                Logger.Log("تم الربط وحفظ التوكنات ✅");
                Connected?.Invoke();
            }
            catch (Exception ex)
            {
                Logger.Log($"فشل الربط أثناء تبديل الكود: {ex.Message}");
                ConnectFailed?.Invoke(ex.Message);
            }
        }

        // === Key claiming (IKeyClaimingBroker) — banner "منح المفتاح" ===

        private string? _suggestedKey;

        /// <summary>
        /// A license key pre-granted to this merchant. null when none is known.
        /// </summary>
        public string? SuggestedLicenseKey =>
            !string.IsNullOrWhiteSpace(_suggestedKey) ? _suggestedKey : null;

        /// <summary>
        /// Re-asks the licensing server for the merchant's pre-granted activation key using
        /// the current OAuth access_token. Best-effort and silent (never throws): a missing
        /// pre-grant is expressed purely as "no suggestion".
        /// </summary>
        public async Task RefreshSuggestedKeyAsync(CancellationToken ct = default)
        {
            var cur = _tokens;
            if (cur == null || !cur.HasTokens || cur.FromServer) return;
            try { _suggestedKey = await ServiceHost.License.TryClaimKeyAsync(cur.AccessToken, ""); }
            catch { /* silent — banner just shows no suggestion */ }
        }

        public void Disconnect()
        {
            _tokens = null;
            _store.Clear();
        }

        /// <summary>
        /// Adopts credentials issued by a backend (the licensing server). Persisted and
        /// swapped exactly like OAuth tokens; the refresh path later renews them through
        /// RenewFromServerAsync.
        /// </summary>
        public void AdoptServerToken(string accessToken, DateTime expiresAtUtc, string? storeName)
        {
            var t = new TokenSet
            {
                AccessToken = accessToken,
                RefreshToken = "",
                TokenType = "Bearer",
                ExpiresAtUtc = expiresAtUtc,
                StoreName = storeName,
                FromServer = true
            };
            _tokens = t;
            _store.Save(t);
            Connected?.Invoke();
        }

        /// <summary>
        /// Renews a backend-issued token through the licensing server using the saved
        /// license key. null if no key or renewal failed.
        /// </summary>
        private async Task<string?> RenewFromServerAsync(CancellationToken ct)
        {
            var key = ServiceHost.License.CachedKey;
            if (string.IsNullOrWhiteSpace(key)) return null;
            var renewed = await ServiceHost.License.GetStoreTokenAsync(key);
            if (!renewed.Ok || string.IsNullOrWhiteSpace(renewed.AccessToken)) return null;
            var set = new TokenSet
            {
                AccessToken = renewed.AccessToken!,
                RefreshToken = "",
                TokenType = "Bearer",
                ExpiresAtUtc = renewed.ExpiresAtUtc ?? DateTime.UtcNow.AddMinutes(30),
                StoreName = string.IsNullOrWhiteSpace(renewed.StoreName) ? _tokens?.StoreName : renewed.StoreName,
                FromServer = true
            };
            _tokens = set;
            _store.Save(set);
            return set.AccessToken;
        }

        /// <summary>
        /// Returns a valid access token, refreshing under lock if needed.
        /// Single-flight: concurrent callers wait for one refresh.
        /// </summary>
        public async Task<string> GetValidAccessTokenAsync(CancellationToken ct = default)
        {
            var current = _tokens ?? throw new InvalidOperationException("المتجر غير مربوط. الرجاء الربط من صفحة الإعدادات.");

            // Fast path: token still valid.
            if (!current.IsAccessExpired)
                return current.AccessToken;

            await _refreshLock.WaitAsync(ct);
            try
            {
                // Re-check after acquiring the lock (another caller may have refreshed).
                current = _tokens ?? throw new InvalidOperationException("المتجر غير مربوط. الرجاء الربط من صفحة الإعدادات.");
                if (!current.IsAccessExpired)
                    return current.AccessToken;

                // Backend-issued: renew from the licensing server, NOT via OAuth refresh.
                if (current.FromServer)
                {
                    var renewed = await RenewFromServerAsync(ct);
                    if (renewed == null)
                        throw new InvalidOperationException(
                            "انتهت صلاحية جلستك ولم يجدّدها الخادم. تأكّد أن مفتاحك ما زال فعّالًا أو كلّم مدير المتجر.");
                    return renewed;
                }

                if (string.IsNullOrWhiteSpace(current.RefreshToken))
                    throw new InvalidOperationException("انتهت صلاحية الجلسة ولا يوجد refresh token. الرجاء إعادة الربط.");

                var refreshed = await _oauth.RefreshAsync(current.RefreshToken, ct);
                refreshed.StoreName = current.StoreName; // keep store name
                _tokens = refreshed;
                _store.Save(refreshed);
                return refreshed.AccessToken;
            }
            finally
            {
                _refreshLock.Release();
            }
        }

        /// <summary>
        /// Forces one refresh-token grant regardless of the stored expiry. Best-effort: returns
        /// false if the refresh_token is missing or the refresh fails. Single-flight under
        /// _refreshLock; persists the refreshed token.
        /// </summary>
        public async Task<bool> ForceRefreshAccessTokenAsync(CancellationToken ct = default)
        {
            var current = _tokens;
            if (current == null || string.IsNullOrWhiteSpace(current.RefreshToken)) return false;
            await _refreshLock.WaitAsync(ct);
            try
            {
                current = _tokens;
                if (current == null || string.IsNullOrWhiteSpace(current.RefreshToken)) return false;
                var refreshed = await _oauth.RefreshAsync(current.RefreshToken, ct);
                refreshed.StoreName = current.StoreName;
                _tokens = refreshed;
                _store.Save(refreshed);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log($"فشل تجديد التوكن بعد 401: {ex.Message}");
                return false;
            }
            finally { _refreshLock.Release(); }
        }

        public void SetStoreName(string name)
        {
            if (_tokens == null) return;
            _tokens.StoreName = name;
            _store.Save(_tokens);
        }
    }
}
