namespace MelveRo.Core.Config;

/// <summary>عنوان خادم المنصّة (الترخيص، الأحداث، ربط زد).</summary>
public static class LicenseConfig
{
    public const string DefaultPlatformBaseUrl = "https://platform.melvero.example";

    /// <summary>MELVERO_PLATFORM_URL لو موجود، وإلا العنوان الافتراضي؛ بلا / في الآخر.</summary>
    public static string ResolvePlatformBaseUrl()
    {
        var url = Environment.GetEnvironmentVariable("MELVERO_PLATFORM_URL");
        return (string.IsNullOrWhiteSpace(url) ? DefaultPlatformBaseUrl : url.Trim()).TrimEnd('/');
    }
}
