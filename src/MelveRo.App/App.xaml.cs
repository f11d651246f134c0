using System.Windows;
using System.Windows.Threading;
using MelveRo.Core;
using MelveRo.Core.Services;
using MelveRo.Core.Views;

namespace MelveRo.App;

/// <summary>
/// البداية: السجل والثيم، ثم خدمات المنصّة المبني لها البرنامج، ثم بوابة الترخيص (متجر مربوط + مفتاح
/// مفعّل له)، ثم النافذة الرئيسية وبثّ الأحداث والنبضة الدورية. أي رفض من الخادم يرجع للتفعيل.
/// </summary>
public partial class App : Application
{
    private static PlatformProfile Profile =>
#if ZID
        PlatformProfile.Zid;
#else
        PlatformProfile.Salla;
#endif

    private readonly DispatcherTimer _heartbeat = new() { Interval = TimeSpan.FromMinutes(30) };
    private string _storeId = "";

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += (_, a) => { Logger.LogException("UI", a.Exception); a.Handled = true; };
        AppDomain.CurrentDomain.UnhandledException += (_, a) =>
        {
            if (a.ExceptionObject is Exception ex) Logger.LogException("AppDomain", ex);
        };
        TaskScheduler.UnobservedTaskException += (_, a) => { Logger.LogException("Task", a.Exception); a.SetObserved(); };

        ServiceHost.Init(Profile, new HttpClient { Timeout = TimeSpan.FromSeconds(100) });
        Logger.ScrubExistingLogs();
        Logger.ExceptionSink = (source, ex) => ServiceHost.License.ReportLog("error", source, ex.Message, ex.StackTrace);
        ThemeManager.LoadAndApply();
        try { ServiceHost.Callback?.Start(); }
        catch (Exception ex) { Logger.Log("تعذّر تشغيل مستقبِل رجوع الربط: " + ex.Message); }

        ServiceHost.EventStream.Revoked += (_, reason) => Dispatcher.BeginInvoke(() => LockOut(reason));
        ServiceHost.EventStream.Refreshed += () => Dispatcher.BeginInvoke(async () => await BeatAsync());
        ServiceHost.EventStream.StoreEvent += ev => Dispatcher.BeginInvoke(() =>
        {
            if (ServiceHost.StoreEvents.Add(ev)) (MainWindow as MainWindow)?.Notify(ev);
        });
        ServiceHost.License.Changed += () => Dispatcher.BeginInvoke(ServiceHost.RefreshFromLicense);
        _heartbeat.Tick += async (_, _) => await BeatAsync();

        await EnterAsync();
    }

    /// <summary>رقم المتجر من المتجر نفسه لو مربوط، وإلا من الترخيص المحفوظ (بدون إنترنت).</summary>
    private static async Task<string> StoreIdAsync()
    {
        if (!ServiceHost.Session.IsConnected) return "";
        var info = await ServiceHost.Api.TryGetStoreInfoAsync();
        return info?.Id.ToString() ?? ServiceHost.License.GetLocalInfo()?.StoreId ?? "";
    }

    /// <summary>
    /// بوابة الترخيص: من غير متجر مربوط ومفتاح مفعّل له تظهر نافذة التفعيل، ولو اتقفلت من غير تفعيل
    /// البرنامج ينتهي. مفيش طريق للنافذة الرئيسية غير ده.
    /// </summary>
    private async Task EnterAsync()
    {
        _storeId = await StoreIdAsync();
        if (_storeId.Length == 0 || ServiceHost.License.CheckCached(_storeId) != LicenseStatus.Activated)
        {
            if (new ActivationWindow().ShowDialog() != true) { Shutdown(); return; }
            _storeId = await StoreIdAsync();
            if (ServiceHost.License.CheckCached(_storeId) != LicenseStatus.Activated) { Shutdown(); return; }
        }

        ServiceHost.BindStore(_storeId);
        ServiceHost.RefreshFromLicense();

        var main = new MainWindow();
        main.Detached += () => Dispatcher.BeginInvoke(async () => await LeaveAsync(main));
        MainWindow = main;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        main.Show();

        ServiceHost.StoreEvents.Start(ServiceHost.License.CachedKey ?? "", _storeId);
        _heartbeat.Start();
        ServiceHost.ImportAutoSync.Start();
    }

    /// <summary>نبضة دورية؛ رفض الخادم (المفتاح اتلغى/انتهى) بيمسح الترخيص ويرجع للتفعيل.</summary>
    private async Task BeatAsync()
    {
        var r = await ServiceHost.License.HeartbeatAsync(_storeId);
        if (r.Online && !r.Ok) LockOut(r.Message);
    }

    private void LockOut(string reason)
    {
        if (MainWindow is not MainWindow main) return;
        ServiceHost.License.Clear();
        MessageDialog.Show(string.IsNullOrWhiteSpace(reason) ? "الترخيص اتوقف من الخادم." : reason,
            "الترخيص", MessageBoxButton.OK, MessageBoxImage.Warning);
        _ = LeaveAsync(main);
    }

    /// <summary>يقفل النافذة الرئيسية ويرجع لبوابة الترخيص من الأول.</summary>
    private async Task LeaveAsync(MainWindow main)
    {
        _heartbeat.Stop();
        ServiceHost.ImportAutoSync.Stop();
        ServiceHost.StoreEvents.Stop();
        ServiceHost.Employee.Reset();
        ServiceHost.Plan.Reset();
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        MainWindow = null;
        main.Close();
        await EnterAsync();
    }
}
