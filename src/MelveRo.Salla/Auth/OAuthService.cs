using System.Diagnostics;
using System.Text.Json.Nodes;
using MelveRo.Core.Services;

namespace MelveRo.Salla.Auth;

/// <summary>OAuth سلة: فتح صفحة الموافقة، وتبديل الكود والتجديد على نقطة التوكن.</summary>
public sealed class OAuthService
{
    public const string AuthorizeUrl = "https://accounts.salla.sa/oauth2/auth";
    public const string TokenUrl = "https://accounts.salla.sa/oauth2/token";

    private readonly HttpClient _http;
    private readonly string _clientId;
    private readonly string _clientSecret;
    private readonly string _redirectUri;

    public OAuthService(HttpClient http, string clientId, string clientSecret, string redirectUri)
    {
        _http = http;
        _clientId = clientId;
        _clientSecret = clientSecret;
        _redirectUri = redirectUri;
    }

    /// <summary>يفتح صفحة موافقة سلة في المتصفح؛ الرد يرجع على CallbackServer.</summary>
    public void OpenAuthorize(string state)
    {
        var url = $"{AuthorizeUrl}?client_id={Uri.EscapeDataString(_clientId)}&response_type=code" +
                  $"&redirect_uri={Uri.EscapeDataString(_redirectUri)}&scope=offline_access&state={Uri.EscapeDataString(state)}";
        try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
        catch (Exception ex) { Logger.Log("تعذّر فتح المتصفح لربط سلة: " + ex.Message); }
    }

    public Task<TokenSet> ExchangeCodeAsync(string code, CancellationToken ct = default)
        => RequestAsync(new()
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["redirect_uri"] = _redirectUri,
        }, ct);

    public Task<TokenSet> RefreshAsync(string refreshToken, CancellationToken ct)
        => RequestAsync(new()
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken,
        }, ct);

    private async Task<TokenSet> RequestAsync(Dictionary<string, string> form, CancellationToken ct)
    {
        form["client_id"] = _clientId;
        form["client_secret"] = _clientSecret;
        using var resp = await _http.PostAsync(TokenUrl, new FormUrlEncodedContent(form), ct);
        var text = await resp.Content.ReadAsStringAsync(ct);
        JsonNode? o = null;
        try { o = JsonNode.Parse(text); } catch { /* رد غير صالح */ }
        if (!resp.IsSuccessStatusCode || string.IsNullOrWhiteSpace(o?["access_token"]?.ToString()))
        {
            var msg = o?["error_description"]?.ToString() ?? o?["error"]?.ToString() ?? $"HTTP {(int)resp.StatusCode}";
            throw new InvalidOperationException("سلة رفضت طلب التوكن: " + msg);
        }
        return new TokenSet
        {
            AccessToken = o!["access_token"]!.ToString(),
            RefreshToken = o["refresh_token"]?.ToString() ?? "",
            TokenType = o["token_type"]?.ToString() ?? "Bearer",
            ExpiresAtUtc = DateTime.UtcNow.AddSeconds(o["expires_in"]?.GetValue<double>() ?? 3600),
        };
    }
}
