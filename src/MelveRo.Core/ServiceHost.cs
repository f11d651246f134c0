using MelveRo.Core.Abstractions;
using MelveRo.Core.Services;
using MelveRo.Core.Services.Auth;
using MelveRo.Core.Services.Import;
using MelveRo.Core.Services.LiveChat;
using MelveRo.Core.Services.Pos;
using MelveRo.Core.Services.Reports;
using MelveRo.Salla.Auth;

namespace MelveRo.Core;

/// <summary>
/// المكان الوحيد الذي تُبنى فيه خدمات البرنامج لملف منصّة واحد وعميل HTTP واحد.
/// </summary>
public static class ServiceHost
{
    public static PlatformProfile Profile { get; private set; } = null!;
    public static IAuthBroker Session { get; private set; } = null!;
    public static IStoreApi Api { get; private set; } = null!;
    /// <summary>مستمع رجوع OAuth (سلة)؛ يبدأ مع البرنامج.</summary>
    public static CallbackServer? Callback { get; private set; }
    public static LicenseManager License { get; private set; } = null!;
    public static PlanGate Plan { get; private set; } = null!;
    public static TrialUsage Trial { get; private set; } = null!;
    public static EmployeeSession Employee { get; private set; } = null!;
    /// <summary>بثّ المنصة (تعطيل، فحص، أحداث المتجر).</summary>
    public static LicenseEventStream EventStream { get; private set; } = null!;
    public static StoreEvents StoreEvents { get; private set; } = null!;
    public static ReportsData Reports { get; private set; } = null!;
    public static PosService Pos { get; private set; } = null!;
    public static StoreBackup Backup { get; private set; } = null!;
    public static ProductExcel ProductExcel { get; private set; } = null!;
    public static AiSettingsStore AiSettings { get; private set; } = null!;
    public static AiTranslator AiTranslator { get; private set; } = null!;
    public static ImportRegistry ImportRegistry { get; private set; } = null!;
    public static ImportEngine ImportEngine { get; private set; } = null!;
    public static ImportAutoSync ImportAutoSync { get; private set; } = null!;
    public static LiveChatClient LiveChat { get; private set; } = null!;

    public static void Init(PlatformProfile profile, HttpClient http)
    {
        Callback?.Dispose();
        Profile = profile;
        License = new LicenseManager();
        Plan = new PlanGate();
        Trial = new TrialUsage();
        Employee = new EmployeeSession();
        EventStream?.Stop();
        EventStream = new LicenseEventStream();
        StoreEvents = new StoreEvents(EventStream);
        (Session, Api, Callback) = profile.CreateStore(http);
        Reports = new ReportsData(Api);
        Pos = new PosService(Api, new PosStore(""));
        Backup = new StoreBackup(Api);
        ProductExcel = new ProductExcel(Api);
        AiSettings = new AiSettingsStore();
        AiTranslator = new AiTranslator(http, AiSettings);
        ImportRegistry = new ImportRegistry();
        ImportEngine = new ImportEngine(Api, ImportRegistry, AiTranslator);
        ImportAutoSync = new ImportAutoSync(Api, ImportRegistry, AiTranslator);
        LiveChat ??= new LiveChatClient();   // one client for the run: its realtime channel outlives a re-init
    }

    /// <summary>
    /// بعد التفعيل وكل تغيّر في الترخيص: هوية الموظف وحدود الخطة من التوكن الموثّق، ونفس الهوية
    /// لخادم المحادثات.
    /// </summary>
    public static void RefreshFromLicense()
    {
        Employee.RefreshFromLicense();
        Plan.RefreshFromLicense();
        var me = Employee.Current;
        LiveChat.SetLicenseToken(License.CurrentToken ?? "");
        LiveChat.SetAgentIdentity(License.CachedKey ?? "", me.Name, me.IsMaster);
    }

    /// <summary>
    /// يربط الخدمات بالمتجر المفعّل: الكاشير بملفاته، والتقارير من جديد، وعدّاد التجربة.
    /// </summary>
    public static void BindStore(string storeId)
    {
        Pos = new PosService(Api, new PosStore(storeId));
        Reports = new ReportsData(Api);
        Trial.Bind(storeId);
    }
}
