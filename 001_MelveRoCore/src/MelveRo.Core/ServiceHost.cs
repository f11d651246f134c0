using MelveRo.Core.Abstractions;
using MelveRo.Core.Services;
using MelveRo.Core.Services.Auth;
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

    public static void Init(PlatformProfile profile, HttpClient http)
    {
        Callback?.Dispose();
        Profile = profile;
        License = new LicenseManager();
        Plan = new PlanGate();
        Trial = new TrialUsage();
        Employee = new EmployeeSession();
        (Session, Api, Callback) = profile.CreateStore(http);
    }
}
