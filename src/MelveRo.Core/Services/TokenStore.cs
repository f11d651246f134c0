using System.Security.Cryptography;
using System.Text.Json;

namespace MelveRo.Core.Services;

/// <summary>توكنات المتجر المربوط.</summary>
public sealed class TokenSet
{
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public string TokenType { get; set; } = "Bearer";
    public DateTime ExpiresAtUtc { get; set; }
    public string? StoreId { get; set; }
    public string? StoreName { get; set; }
    /// <summary>توكن الجهاز عند المنصّة (زد).</summary>
    public string? DeviceToken { get; set; }
    /// <summary>التوكن صادر من الخادم، لا من OAuth على هذا الجهاز.</summary>
    public bool FromServer { get; set; }

    public bool HasTokens => !string.IsNullOrWhiteSpace(AccessToken);

    /// <summary>منتهي أو باقٍ عليه أقل من دقيقة.</summary>
    public bool IsAccessExpired => DateTime.UtcNow >= ExpiresAtUtc.AddMinutes(-1);
}

/// <summary>
/// حفظ توكنات المتجر مشفّرة (DPAPI بإنتروبيا الملف الشخصي) مثل ملف الترخيص.
/// حيث لا يتوفّر التشفير تبقى التوكنات في الذاكرة طوال التشغيل.
/// </summary>
public sealed class TokenStore
{
    private readonly string _filePath = AppPaths.File("tokens.dat");
    private TokenSet? _memory;

    private static byte[] Entropy => ServiceHost.Profile.TokenEntropy;

    public TokenSet? Load()
    {
        if (_memory != null) return _memory;
        try
        {
            if (!File.Exists(_filePath)) return null;
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(_filePath), Entropy, DataProtectionScope.CurrentUser);
            return _memory = JsonSerializer.Deserialize<TokenSet>(bytes);
        }
        catch (Exception ex)
        {
            Logger.Log("تعذّر قراءة توكنات المتجر: " + ex.Message);
            return null;
        }
    }

    public void Save(TokenSet tokens)
    {
        _memory = tokens;
        try
        {
            var bytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(tokens), Entropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(_filePath, bytes);
        }
        catch (Exception ex) { Logger.Log("التوكنات محفوظة في الذاكرة فقط: " + ex.Message); }
    }

    public void Clear()
    {
        _memory = null;
        try { if (File.Exists(_filePath)) File.Delete(_filePath); }
        catch (Exception ex) { Logger.Log("تعذّر حذف ملف التوكنات: " + ex.Message); }
    }
}
