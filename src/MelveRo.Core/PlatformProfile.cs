using System.Text;
using MelveRo.Core.Abstractions;
using MelveRo.Core.Services;
using MelveRo.Salla.Api;
using MelveRo.Salla.Auth;
using MelveRo.Zid.Api;
using MelveRo.Zid.Auth;

namespace MelveRo.Core;

/// <summary>
/// ما يختلف بين منصّة وأخرى (أسماء، أرقام التطبيق، الإنتروبيا، الألوان، الأقسام غير المدعومة)
/// وكيف يُبنى ربط المتجر وعميله. البرنامج يُبنى لمنصّة واحدة ولا يختبر اسمها في أي مكان.
/// </summary>
public sealed class PlatformProfile
{
    public required string PlatformName { get; init; }
    public required string PlatformNameEn { get; init; }
    public required string PlatformKey { get; init; }
    public required string AppId { get; init; }
    public string AppVersion { get; init; } = "1.0.0";
    public int AppVersionCode { get; init; } = 1;
    public required string KeyPageUrl { get; init; }
    public string PartnerClientId { get; init; } = "";
    public string PartnerAppId { get; init; } = "";

    public required byte[] LicenseEntropy { get; init; }
    public required byte[] TrialEntropy { get; init; }
    public required byte[] AiEntropy { get; init; }
    public required byte[] TokenEntropy { get; init; }

    public required IReadOnlyList<(string Key, string DarkHex, string LightHex)> ThemePalette { get; init; }
    public (string Head, string Zebra, string Line) ReportColors { get; init; }

    public bool FeedbackWriteSupported { get; init; } = true;
    /// <summary>أسماء الحقول (x:Name) التي لا تدعمها المنصّة.</summary>
    public IReadOnlySet<string> UnsupportedSections { get; init; } = new HashSet<string>();
    /// <summary>«حذف» القسم يخفيه فقط.</summary>
    public bool CategoryDeleteIsHide { get; init; }

    /// <summary>يبني وسيط الربط وعميل المتجر (ومستمع OAuth إن كان للمنصّة واحد).</summary>
    public required Func<HttpClient, (IAuthBroker Session, IStoreApi Api, CallbackServer? Callback)> CreateStore { get; init; }

    public static readonly PlatformProfile Salla = new()
    {
        PlatformName = "سلة",
        PlatformNameEn = "Salla",
        PlatformKey = "salla",
        AppId = "melvero-salla",
        KeyPageUrl = "https://app.example/salla/key",
        PartnerClientId = "YOUR_SALLA_CLIENT_ID",
        PartnerAppId = "YOUR_SALLA_APP_ID",
        LicenseEntropy = Entropy("salla.license"),
        TrialEntropy = Entropy("salla.trial"),
        AiEntropy = Entropy("salla.ai"),
        TokenEntropy = Entropy("salla.tokens"),
        ThemePalette = DefaultPalette("#22C3A6", "#0F9C84"),
        ReportColors = ("#0F9C84", "#EEF8F6", "#CFE7E2"),
        FeedbackWriteSupported = true,
        CategoryDeleteIsHide = true,
        CreateStore = http =>
        {
            var callback = new CallbackServer();
            var session = new SessionManager(new TokenStore(),
                new OAuthService(http, "YOUR_SALLA_CLIENT_ID", "YOUR_SALLA_CLIENT_SECRET", callback.RedirectUri), callback);
            return (session, new SallaApiClient(http, session), callback);
        },
    };

    public static readonly PlatformProfile Zid = new()
    {
        PlatformName = "زد",
        PlatformNameEn = "Zid",
        PlatformKey = "zid",
        AppId = "melvero-zid",
        KeyPageUrl = "https://app.example/zid/key",
        PartnerClientId = "YOUR_ZID_CLIENT_ID",
        PartnerAppId = "YOUR_ZID_APP_ID",
        LicenseEntropy = Entropy("zid.license"),
        TrialEntropy = Entropy("zid.trial"),
        AiEntropy = Entropy("zid.ai"),
        TokenEntropy = Entropy("zid.tokens"),
        ThemePalette = DefaultPalette("#7C5CFF", "#5B3FD9"),
        ReportColors = ("#5B3FD9", "#F3F0FF", "#DDD5FF"),
        FeedbackWriteSupported = false,
        CategoryDeleteIsHide = false,
        UnsupportedSections = new HashSet<string>
        {
            "ProductSubtitleField", "ProductMpnField", "ProductBrandField", "ProductTagsField",
            "CategoryImageField", "StoreKeywordsField",
        },
        CreateStore = http =>
        {
            var broker = new ZidAuthBroker(http);
            return (broker, new ZidApiClient(http, broker), null);
        },
    };

    private static byte[] Entropy(string name) => Encoding.UTF8.GetBytes("MelveRo|" + name);

    /// <summary>مفاتيح فرش الواجهة بألوانها (داكن/فاتح)، والمميّز حسب المنصّة.</summary>
    private static IReadOnlyList<(string Key, string DarkHex, string LightHex)> DefaultPalette(string accentDark, string accentLight) => new[]
    {
        ("AccentBrush", accentDark, accentLight),
        ("BgBrush", "#111418", "#F5F6F8"),
        ("CardBrush", "#1A1F25", "#FFFFFF"),
        ("CardBorderBrush", "#2A3139", "#E3E6EA"),
        ("PanelAltBrush", "#20262D", "#F0F2F5"),
        ("BorderBrush", "#2F3740", "#D9DDE2"),
        ("StrokeBrush", "#2F3740", "#D9DDE2"),
        ("HdrBorderBrush", "#2A3139", "#E3E6EA"),
        ("TextBrush", "#ECEFF3", "#1B1F24"),
        ("Text2Brush", "#C5CBD3", "#3A414A"),
        ("Text3Brush", "#98A1AC", "#5F6873"),
        ("Text4Brush", "#6E7782", "#8A929C"),
        ("MutedBrush", "#8C96A1", "#6B737D"),
        ("DangerBrush", "#F87171", "#DC2626"),
        ("BackdropBrush", "#99000000", "#66000000"),
        ("ModalBackdropBrush", "#B3000000", "#80000000"),
    };
}
