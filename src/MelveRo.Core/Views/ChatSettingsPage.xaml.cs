/*
 * Runs the live-chat settings page for one store. While the page is loaded, a 2.5-second timer
 * polls the chat server and shows whether it is reachable. After the first successful poll, it
 * reads the widget settings once and puts them into the controls. The on/off toggle and the
 * offline-mode choice save straight to the server. The embed snippet and the preview link are
 * built from the client's base URL, the locally stored store id, the profile's platform key and
 * the accent colour.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using MelveRo.Core.Services;
using MelveRo.Core.Services.LiveChat;

namespace MelveRo.Core.Views;

/// <summary>
/// صفحة إعدادات خدمة العملاء: حالة الخادم + تشغيل/إيقاف المحادثة المباشرة + سلوك الودجة
/// وقت الغياب + كود تضمين الودجة الجاهز بمعرّف المتجر الحالي.
/// </summary>
public partial class ChatSettingsPage : System.Windows.Controls.Page
{
    /// <summary>
    /// Used only to show success and failure toasts.
    /// </summary>
    private readonly MainWindow _main;
    private readonly MelveRo.Core.Services.LiveChat.LiveChatClient _client = ServiceHost.LiveChat;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// While LoadOfflineModeAsync writes server values into the controls, this is true. The Click
    /// and Changed handlers those writes can trigger then return without saving.
    /// </summary>
    private bool _loadingMode;   // منع حفظ مكرر أثناء تعبئة الإعدادات برمجيًا
    /// <summary>
    /// This becomes true only after widget settings are fetched successfully. Until then, every
    /// successful status poll tries the fetch again.
    /// </summary>
    private bool _settingsLoaded;

    public ChatSettingsPage(MainWindow main)
    {
        _main = main;
        InitializeComponent();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
        // Ticks happen only between Loaded and Unloaded, because the timer is started and stopped
        // there.
        _timer.Tick += async (_, _) => await RefreshAsync();
        // The snippet is built before the first poll. The timer is started before awaiting, so
        // polling continues even if this first refresh is slow.
        Loaded += async (_, _) => { SrvUrl.Text = _client.BaseUrl; UpdateEmbed(); _timer.Start(); await RefreshAsync(); };
        Unloaded += (_, _) => _timer.Stop();
    }

    /// <summary>بناء أو تحديث كود التضمين ليطابق معرّف المتجر الحالي.</summary>
    private void UpdateEmbed()
    {
        // Trimming the trailing slash keeps the joined paths, such as host + "/widget.js", from
        // holding a double slash.
        var host = _client.BaseUrl.TrimEnd('/');
        // Missing license info or a null store id becomes an empty string. The snippet is still
        // written with an empty data-store, and the hint below switches to the activation warning.
        var storeId = ServiceHost.License.GetLocalInfo()?.StoreId ?? "";
        EmbedBox.Text =
            $"<script src=\"{host}/widget.js\" data-server=\"{host}\" data-store=\"{storeId}\"" +
            $" data-platform=\"{ServiceHost.Profile.PlatformKey}\" data-title=\"خدمة العملاء\"></script>";
        EmbedHint.Text = string.IsNullOrEmpty(storeId)
            ? "⚠ فعّل البرنامج بمتجرك أولًا حتى يظهر كود التضمين الصحيح (data-store يحمل معرّف متجرك)."
            : $"على متجر {AppText.Platform} الويدجت بيتعرّف على المتجر تلقائيًا، فالكود ده يشتغل من غير تعديل. " +
              $"غيّر data-title لأي نص ترحيبي، أو أضف data-accent=\"{AccentHex()}\" للون الزر.";
    }

    /// <summary>لون الهوية الحالي بصيغة HEX لاستخدامه كـ data-accent في الودجة.</summary>
    private static string AccentHex()
    {
        // Scans the palette tuples in order and returns the first "AccentBrush" entry's hex,
        // lowercased.
        foreach (var (key, _, hex) in ServiceHost.Profile.ThemePalette)
            if (key == "AccentBrush") return hex.ToLowerInvariant();
        return "#0fae93";              // اللون الافتراضي لو الهوية الحالية غير معروفة
    }

    private void CopyEmbed_Click(object sender, RoutedEventArgs e)
    {
        // Any exception from the clipboard is reported in a failure toast instead of escaping the
        // click handler.
        try { Clipboard.SetText(EmbedBox.Text); _main.ShowToast("تم نسخ كود التضمين ✓", true); }
        catch (Exception ex) { _main.ShowToast("تعذّر النسخ: " + ex.Message, false); }
    }

    private void PreviewWidget_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var host = _client.BaseUrl.TrimEnd('/');
            var storeId = ServiceHost.License.GetLocalInfo()?.StoreId ?? "";
            // Unlike the embed snippet, the preview is refused outright when there is no store id.
            if (string.IsNullOrEmpty(storeId))
            {
                _main.ShowToast("فعّل البرنامج بمتجرك أولًا حتى تكون المعاينة بمعرّفك.", false);
                return;
            }
            // Each query value is escaped separately, so the Arabic title and any reserved
            // characters in the id or colour are percent-encoded.
            var url = $"{host}/widget-demo.html?store={Uri.EscapeDataString(storeId)}" +
                      $"&platform={Uri.EscapeDataString(ServiceHost.Profile.PlatformKey)}" +
                      $"&accent={Uri.EscapeDataString(AccentHex())}" +
                      $"&title={Uri.EscapeDataString("خدمة العملاء")}";
            // UseShellExecute lets the operating system open the URL with its default handler
            // rather than treat it as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) { _main.ShowToast("تعذّر فتح المعاينة: " + ex.Message, false); }
    }

    private async Task RefreshAsync()
    {
        SrvUrl.Text = _client.BaseUrl;
        // The token is re-applied on every poll, so a license activated while the page is open
        // takes effect on the next tick.
        _client.SetLicenseToken(ServiceHost.License.CurrentToken);
        ChatStatus? status = null;
        // A thrown exception and a null result are both shown as disconnected.
        try { status = await _client.GetStatusAsync(); } catch { /* يظهر كأنه مفصول */ }
        if (status is null)
        {
            SrvDot.Fill = (System.Windows.Media.Brush)FindResource("DangerBrush");
            SrvStatus.Text = "لا يوجد اتصال بالخادم، تأكّد من الإنترنت وأن البرنامج مفعّل بمتجرك.";
        }
        else
        {
            SrvDot.Fill = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#4ADE80");
            SrvStatus.Text = "متصل بالخادم ✓";
            // Widget settings are only fetched once the server has answered, and later polls skip
            // this step.
            if (!_settingsLoaded) await LoadOfflineModeAsync();
        }
    }

    private async Task LoadOfflineModeAsync()
    {
        try
        {
            var s = await _client.GetWidgetSettingsAsync();
            _loadingMode = true;
            WidgetToggle.IsChecked = s.Enabled;
            // Any offline mode other than "message" selects the hide option.
            if (s.OfflineMode == "message") OfflineMsgOpt.IsChecked = true;
            else OfflineHideOpt.IsChecked = true;
            // Enables or dims the settings body to match the server's enabled flag, not the
            // default control state.
            ApplyEnabledUi(s.Enabled);
            _settingsLoaded = true;
        }
        catch { /* يحصل تلقائيًا في دورة التحديث الجاية لو لسه ما اتصلناش */ }
        finally { _loadingMode = false; }
    }

    /// <summary>شكل صفحة الإعدادات حسب حالة المحادثة المباشرة (مفعّلة أو موقوفة).</summary>
    private void ApplyEnabledUi(bool enabled)
    {
        WidgetBody.IsEnabled = enabled;
        WidgetBody.Opacity = enabled ? 1.0 : 0.5;
        WidgetStateHint.Text = enabled
            ? "المحادثة المباشرة شغّالة، زر الشات بيظهر لزوّار متجرك."
            : "المحادثة المباشرة موقوفة، زر الشات مش بيظهر لأي زائر على متجرك.";
        WidgetStateHint.Foreground = (System.Windows.Media.Brush)FindResource(enabled ? "AccentBrush" : "MutedBrush");
    }

    private async void WidgetToggle_Click(object sender, RoutedEventArgs e)
    {
        // IsLoaded blocks saves triggered by control initialisation before the page is shown.
        if (_loadingMode || !IsLoaded) return;
        var on = WidgetToggle.IsChecked == true;
        // The UI is updated before saving. If saving fails, the checkbox and the body are both
        // rolled back.
        ApplyEnabledUi(on);
        try
        {
            await _client.SetWidgetEnabledAsync(on);
            _main.ShowToast(on ? "تم تشغيل المحادثة المباشرة ✓" : "تم إيقاف المحادثة المباشرة", true);
        }
        catch (Exception ex)
        {
            _main.ShowToast("تعذّر الحفظ: " + ex.Message, false);
            // Setting IsChecked from code does not raise Click, so this rollback does not trigger
            // another save.
            WidgetToggle.IsChecked = !on;
            ApplyEnabledUi(!on);
        }
    }

    private async void OfflineMode_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingMode || !IsLoaded) return;                 // منع الحفظ مرتين أثناء التعبئة الأولية
        // The mode is read only from OfflineMsgOpt; anything else saves "hide".
        var mode = OfflineMsgOpt.IsChecked == true ? "message" : "hide";
        try
        {
            await _client.SetWidgetOfflineModeAsync(mode);
            OfflineModeHint.Text = mode == "message"
                ? "✓ اتحفظ، الويدجت هيفضل ظاهر لاستقبال الرسائل وقت غيابكم."
                : "✓ اتحفظ، الويدجت هيختفي من المتجر وقت غيابكم.";
            // The hint appears only after a successful save. On failure, the previous hint text
            // stays.
            OfflineModeHint.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            _main.ShowToast("تعذّر الحفظ: " + ex.Message, false);
        }
    }
}
