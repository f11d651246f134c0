/*
 * Code-behind for a WPF settings page that shows and drives store authorization, license state,
 * linked devices, the key's owner email, key reset, backup and restore, diagnostics export and
 * theme choice. Each handler reads state from the shared ServiceHost services, awaits one of their
 * calls and writes the outcome into named controls. License calls return an (ok, res) pair: ok
 * false means the server could not be reached, and res["ok"] not true means the server refused and
 * may supply a "message". While the page is loaded it listens to the session's connect and failure
 * events and to license changes, and it routes each of them through the Dispatcher. Fields such as
 * _devMax, _devCount, _devSelfMax and _ownerEmail keep the last server answer, so later clicks can
 * check limits without another request. _backupCts also acts as the busy flag that keeps export
 * and restore from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MelveRo.Core.Config;
using MelveRo.Core.Models;
using MelveRo.Core.Services;
using MelveRo.Core.Services.Auth;
using Microsoft.Win32;

namespace MelveRo.Core.Views
{
    /// <summary>
    /// إعدادات المتجر: عرض حالة التفويض + الربط (OAuth) + البريد المربوط بالمفتاح +
    /// النسخة الاحتياطية + التشخيص + الاشتراك.
    /// </summary>
    public partial class SettingsPage : Page
    {
        /// <summary>
        /// One row for the devices list, built by LoadDevicesAsync from each server device entry.
        /// CurrentVis and RemoveVis are always opposite, so a row template can show one element for
        /// the current device and another for every other device.
        /// </summary>
        public sealed class DeviceRowVM
        {
            /// <summary>
            /// Empty when the server entry has no "deviceId"; RemoveDevice_Click ignores an empty
            /// id.
            /// </summary>
            public string DeviceId { get; init; } = "";
            public string Name { get; init; } = "";
            public bool IsCurrent { get; init; }
            public string LastSeenText { get; init; } = "";
            public string FirstSeenText { get; init; } = "";
            public Visibility CurrentVis => IsCurrent ? Visibility.Visible : Visibility.Collapsed;
            public Visibility RemoveVis => IsCurrent ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Owning window, used for toasts, the connection indicator, opening the AI and About
        /// screens, and detaching the license.
        /// </summary>
        private readonly MainWindow _main;
        /// <summary>
        /// True from the moment Connect_Click starts the browser approval until a connect or
        /// failure callback arrives or the user cancels; while it is true the connect button acts
        /// as a cancel button.
        /// </summary>
        private bool _waiting;
        // عدد أجهزة المتجر الحالي، بنستخدمه نمنع إن القيمة تنزل تحت الموجود.
        private int _devCount;
        /// <summary>
        /// Last "maxDevices" value from the server, and 1 until the first load. The plus and minus
        /// buttons compute their target as this value plus or minus one.
        /// </summary>
        private int _devMax = 1;            // الحد الحالي اللي التطبيق نفسه بيعمل شرطه
        /// <summary>
        /// Last "selfMax" value from the server, and 5 if it is missing. ChangeCapacityAsync
        /// refuses any value above it.
        /// </summary>
        private int _devSelfMax = 5;        // أقصى ما تطلبه صاحبة المتجر فقط
        /// <summary>
        /// Set only by ShowOwnerEmail after a successful read or save. ResetKey_Click refuses to
        /// run while it is empty.
        /// </summary>
        private string _ownerEmail = "";    // البريد المربوط حاليًا بالمفتاح
        /// <summary>
        /// Non-null only while an export or restore is running. Both start handlers return at once
        /// when it is set, and their finally blocks dispose and clear it.
        /// </summary>
        private CancellationTokenSource _backupCts;   // لإيقاف النسخة أو الاسترجاع

        public SettingsPage(MainWindow main)
        {
            // Controls named in the XAML only exist after InitializeComponent, so it must run
            // before any field or control is touched.
            InitializeComponent();
            _main = main;

            // عرض رقم الـ Client ورقم التطبيق المخزّنين في الإعدادات
            ClientIdText.Text = ServiceHost.Profile.PartnerClientId;
            AppIdText.Text = ServiceHost.Profile.PartnerAppId;

            // كل استدعاء لـ Subscribe لازم يكون ليه Unsubscribe لما تتقفل الصفحة، وإلا الـ
            // event بيتشال معانا نفس الـ Subscribe تاني ويعمل callback على صفحة متغلقة.
            Loaded += (_, _) =>
            {
                // Removing a handler that is not attached does nothing, so removing before adding
                // leaves exactly one subscription even if Loaded fires again after the page is
                // shown a second time.
                ServiceHost.Session.Connected -= OnConnected;
                ServiceHost.Session.Connected += OnConnected;
                ServiceHost.Session.ConnectFailed -= OnConnectFailed;
                ServiceHost.Session.ConnectFailed += OnConnectFailed;
                ServiceHost.License.Changed -= OnLicenseChanged;
                ServiceHost.License.Changed += OnLicenseChanged;
                // Refresh every section on each load, because the session, license or theme may
                // have changed while the page was hidden.
                UpdateUi();
                LoadLicenseInfo();
                UpdateThemeButtons();
            };
            // Detach the same three handlers, so that events raised after the page is closed do
            // not update its controls.
            Unloaded += (_, _) =>
            {
                ServiceHost.Session.Connected -= OnConnected;
                ServiceHost.Session.ConnectFailed -= OnConnectFailed;
                ServiceHost.License.Changed -= OnLicenseChanged;
            };
        }

        // ===== الثيم =====
        private void AiSettings_Click(object sender, RoutedEventArgs e) => _main.ShowAiSettings();
        private void About_Click(object sender, RoutedEventArgs e) => _main.ShowAbout();

        /// <summary>
        /// Apply the theme first, then restyle the two buttons so the button for the active theme
        /// is highlighted.
        /// </summary>
        private void ThemeDark_Click(object sender, RoutedEventArgs e)
        {
            ThemeManager.Apply(true);
            UpdateThemeButtons();
        }

        private void ThemeLight_Click(object sender, RoutedEventArgs e)
        {
            ThemeManager.Apply(false);
            UpdateThemeButtons();
        }

        private void UpdateThemeButtons()
        {
            // The button for the current theme gets the "PrimaryButton" style and the other gets
            // "GhostButton"; FindResource throws if either style key is missing.
            ThemeDarkBtn.Style = (Style)FindResource(ThemeManager.IsDark ? "PrimaryButton" : "GhostButton");
            ThemeLightBtn.Style = (Style)FindResource(ThemeManager.IsDark ? "GhostButton" : "PrimaryButton");
        }

        // ===== حالة التفويض =====
        private void UpdateUi()
        {
            var session = ServiceHost.Session;

            // Connected: green accent dot, the store name when known, the token expiry, and a
            // background lookup of the store link. Disconnected: danger dot, the connect button
            // shown again, and the link panel hidden.
            if (session.IsConnected)
            {
                Dot.Fill = (Brush)FindResource("AccentBrush");
                StateLabel.Text = string.IsNullOrWhiteSpace(session.StoreName)
                    ? "المتجر مربوط ✅" : "مربوط: " + session.StoreName;
                StateDetail.Text = "التطبيق مفوّض بالوصول للمتجر. يتم تجديد الجلسة تلقائيًا.";
                ConnectButton.Visibility = Visibility.Collapsed;
                // ExpiresAtUtc is converted to local time for display; a null expiry shows a dash.
                ExpiryText.Text = session.ExpiresAtUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "—";
                // Started without awaiting, so the status is drawn at once and the link panel
                // fills in when the lookup returns.
                LoadStoreLinkAsync();
            }
            else
            {
                Dot.Fill = (Brush)FindResource("DangerBrush");
                StateLabel.Text = "المتجر مفصول";
                StateDetail.Text = $"التفويض مسحوب من {AppText.Platform} أو لسه ما اتعملش. اضغط «ربط المتجر» لتفويض التطبيق من جديد.";
                ConnectButton.Content = "🔗 ربط المتجر";
                ConnectButton.Visibility = Visibility.Visible;
                ExpiryText.Text = "—";
                StoreLinkPanel.Visibility = Visibility.Collapsed;
            }

            // Keeps the main window's own connection indicator in step with this page.
            _main.RefreshConnectionStatus();
        }

        /// <summary>
        /// Written only by LoadStoreLinkAsync; StoreLink_Click opens it and does nothing while it
        /// is empty.
        /// </summary>
        private string _storeUrl = "";
        private async void LoadStoreLinkAsync()
        {
            try
            {
                var info = await ServiceHost.Api.TryGetStoreInfoAsync();
                if (info != null && !string.IsNullOrWhiteSpace(info.Domain))
                {
                    _storeUrl = info.Domain.StartsWith("http") ? info.Domain : "https://" + info.Domain;
                    StoreLinkText.Text = _storeUrl;
                    StoreLinkPanel.Visibility = Visibility.Visible;
                }
                else StoreLinkPanel.Visibility = Visibility.Collapsed;
            }
            catch { StoreLinkPanel.Visibility = Visibility.Collapsed; }
        }

        private void StoreLink_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_storeUrl)) return;
            // With UseShellExecute true the shell opens the URL in the default browser instead of
            // treating it as an executable path.
            try { Process.Start(new ProcessStartInfo { FileName = _storeUrl, UseShellExecute = true }); }
            catch (Exception ex) { MessageDialog.Show("تعذّر فتح الرابط:\n" + ex.Message, "خطأ", icon: MessageBoxImage.Warning); }
        }

        private void Connect_Click(object sender, RoutedEventArgs e)
        {
            // A second click while waiting only resets this page's waiting state;
            // SetWaiting(false) then redraws the button through UpdateUi.
            if (_waiting) { SetWaiting(false); return; } // إلغاء الانتظار

            SetWaiting(true);
            try
            {
                // BeginConnect only starts the flow. The result arrives later through the
                // Connected or ConnectFailed event handled below.
                ServiceHost.Session.BeginConnect();
            }
            catch (Exception ex)
            {
                SetWaiting(false);
                MessageDialog.Show("تعذّر بدء الربط:\n\n" + ex.Message, "خطأ", icon: MessageBoxImage.Warning);
            }
        }

        private void OnConnected()
        {
            // The session event is marshalled onto the page's thread, so the awaited name lookup
            // and the later UI updates run there.
            Dispatcher.Invoke(async () =>
            {
                // نجيب اسم المتجر ونخزّنه، عشان الشارة في التايتل بار تظهر المتجر الحقيقي،
                // ولو فشل نكمّل بصمت.
                try
                {
                    string name = await ServiceHost.Api.TryGetStoreNameAsync();
                    ServiceHost.Session.SetStoreName(name);
                }
                catch { }

                // Clear the waiting state before redrawing, so the button and busy text reflect
                // the new connection.
                SetWaiting(false);
                UpdateUi();
                _main.ShowToast("تم ربط المتجر بنجاح", true);
            });
        }

        private void OnConnectFailed(string message)
        {
            Dispatcher.Invoke(() =>
            {
                SetWaiting(false);
                // الرسالة جاية مع العنوان لما نقدر نحدده (مثلاً «متجر مربوط بحساب آخر»).
                int sep = message.IndexOf('|');
                string title = sep > 0 ? message[..sep] : "تعذّر إكمال الربط";
                string body = sep > 0 ? message[(sep + 1)..] : message;
                // Titles that contain the word for "used" get an information icon; every other
                // failure gets a warning icon.
                var icon = title.Contains("اتستخدم") ? MessageBoxImage.Information : MessageBoxImage.Warning;
                MessageDialog.Show(body, title, icon: icon);
            });
        }

        // ==================== الاشتراك والتفعيل ====================

        private void OnLicenseChanged()
        {
            // The license service may raise Changed from any thread, so the reload is marshalled
            // through Dispatcher.Invoke.
            Dispatcher.Invoke(LoadLicenseInfo);
        }

        private void LoadLicenseInfo()
        {
            // A null result means nothing is activated locally. Every field is then reset to a
            // dash, the key actions are hidden, and neither devices nor the owner email are
            // loaded.
            var info = ServiceHost.License.GetLocalInfo();

            if (info == null)
            {
                LicStateText.Text = "غير مفعّل";
                LicStateText.Foreground = (Brush)FindResource("DangerBrush");
                LicKeyText.Text = "—";
                LicStoreText.Text = "—";
                LicTypeText.Text = "—";
                CopyKeyButton.Visibility = Visibility.Collapsed;
                DeactivateButton.Visibility = Visibility.Collapsed;
                ResetKeyBox.Visibility = Visibility.Collapsed;
                return;
            }

            LicStateText.Text = info.IsTrial ? "نسخة تجريبية 🕒" : "مفعّل ✅";
            LicStateText.Foreground = (Brush)FindResource(info.IsTrial ? "MutedBrush" : "AccentBrush");

            // In demo mode a fixed demo text is shown instead of info.Key, and the copy button
            // copies whatever text is shown.
            LicKeyText.Text = Services.Demo.DemoData.Enabled ? "MTSM-DEMO-3F7K-QX92-8LMR" : info.Key;
            CopyKeyButton.Visibility = Visibility.Visible;

            var session = ServiceHost.Session;
            // Shows "name (id)" when the session knows the store name, otherwise just the store
            // id.
            LicStoreText.Text = string.IsNullOrWhiteSpace(session.StoreName) ? info.StoreId : $"{session.StoreName} ({info.StoreId})";
            // For "subscription" licenses this reads as trial or subscription, followed by the
            // local end date when SubscriptionEnd is set. Any other LicenseType is shown as
            // lifetime.
            LicTypeText.Text = info.LicenseType == "subscription"
                ? (info.SubscriptionEnd != null
                    ? $"{(info.IsTrial ? "تجربة" : "اشتراك")} حتى {info.SubscriptionEnd.Value.ToLocalTime():yyyy-MM-dd}"
                    : (info.IsTrial ? "تجربة" : "اشتراك"))
                : "مدى الحياة";

            DeactivateButton.Visibility = Visibility.Visible;
            // إعادة تعيين المفتاح مقصورة على صاحب المتجر، الموظف مش مصرّح.
            ResetKeyBox.Visibility = ServiceHost.Employee.IsMaster ? Visibility.Visible : Visibility.Collapsed;
            // The owner email is only requested for the master account; employees never trigger
            // that call.
            if (ServiceHost.Employee.IsMaster) LoadOwnerEmailAsync(info.StoreId);
            // The task is discarded; LoadDevicesAsync catches its own exceptions, so nothing
            // escapes here.
            _ = LoadDevicesAsync(info.StoreId);
        }

        // ==================== الأجهزة المربوطة بالمتجر ====================

        private async Task LoadDevicesAsync(string storeId)
        {
            try
            {
                var (ok, res) = await ServiceHost.License.ListDevicesAsync(storeId);
                // A network failure, a null body or a server refusal all clear the list and
                // disable both capacity buttons, because no limits are known.
                if (!ok || res == null || res["ok"]?.GetValue<bool?>() != true)
                {
                    DevicesList.ItemsSource = null;
                    DevicesEmptyText.Visibility = Visibility.Visible;
                    DevicesCountText.Text = "";
                    CapValueText.Text = "—";
                    CapMinusBtn.IsEnabled = CapPlusBtn.IsEnabled = false;
                    return;
                }

                // The server values are cached so that the capacity buttons and
                // ChangeCapacityAsync can check bounds later without another request.
                int max = res["maxDevices"]?.GetValue<int?>() ?? 1;
                _devMax = max;                              // عشان الزرار يقدر ينطلق من هنا
                _devSelfMax = res["selfMax"]?.GetValue<int?>() ?? 5;

                // تغيير العدد للأونر بس.
                bool canEdit = ServiceHost.Employee.IsMaster;
                // Non-owners see a note in place of the capacity controls.
                CapacityBox.Visibility = canEdit ? Visibility.Visible : Visibility.Collapsed;
                CapManagedNote.Visibility = canEdit ? Visibility.Collapsed : Visibility.Visible;

                var arr = res["devices"] as JsonArray;
                var list = new List<DeviceRowVM>();
                if (arr != null)
                {
                    foreach (var n in arr)
                    {
                        if (n == null) continue;
                        // Only an explicit true marks the current device; a missing or null flag
                        // counts as another device.
                        bool cur = n["isCurrent"]?.GetValue<bool?>() == true;
                        string name = n["name"]?.ToString();
                        if (string.IsNullOrWhiteSpace(name)) name = "جهاز";
                        list.Add(new DeviceRowVM
                        {
                            DeviceId = n["deviceId"]?.ToString() ?? "",
                            Name = name,
                            IsCurrent = cur,
                            LastSeenText = "آخر نشاط: " + FormatWhen(n["lastSeenAt"]?.ToString()),
                            FirstSeenText = "مربوط منذ " + FormatWhen(n["firstSeenAt"]?.ToString()),
                        });
                    }
                }
                // Entries that are null are skipped, so _devCount counts only rows actually shown.
                DevicesList.ItemsSource = list;
                DevicesEmptyText.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                _devCount = list.Count;
                // For example, 2 devices with a max of 3 gives "2/3".
                DevicesCountText.Text = $"{list.Count}/{max} مستخدَم";
                CapValueText.Text = max.ToString();
                // Plus is enabled while max < selfMax. Minus is enabled while max > max(1, device
                // count). With 2 devices, max 3 and selfMax 5 both are enabled; with 0 devices and
                // max 1, minus is off because the floor is 1.
                CapPlusBtn.IsEnabled = max < _devSelfMax;
                CapMinusBtn.IsEnabled = max > Math.Max(1, _devCount);
            }
            catch { }
        }

        /// <summary>
        /// Targets are relative to the cached _devMax, which LoadDevicesAsync refreshes after every
        /// successful change.
        /// </summary>
        private async void CapIncrease_Click(object sender, RoutedEventArgs e) => await ChangeCapacityAsync(_devMax + 1);
        private async void CapDecrease_Click(object sender, RoutedEventArgs e) => await ChangeCapacityAsync(_devMax - 1);

        private async Task ChangeCapacityAsync(int value)
        {
            var info = ServiceHost.License.GetLocalInfo();
            if (info == null) return;

            // مينفعش تهبط تحت عدد الأجهزة الموجود فعلاً، ولا تطلع فوق سقف الخطة.
            if (value < Math.Max(1, _devCount) || value > _devSelfMax) return;

            // Both buttons are disabled while the request is in flight; the reload that follows a
            // success sets them again from the server's new values.
            CapPlusBtn.IsEnabled = CapMinusBtn.IsEnabled = false;
            try
            {
                var (ok, res) = await ServiceHost.License.SetDeviceCapacityAsync(info.StoreId, value);
                if (!ok) { _main.ShowToast("تعذّر الاتصال بالخادم", false); return; }
                if (res?["ok"]?.GetValue<bool?>() != true)
                {
                    _main.ShowToast(res?["message"]?.ToString() ?? "تعذّر تغيير السعة", false);
                    return;
                }
                _main.ShowToast($"عدد الأجهزة المسموح به: {value}", true);
                // Reloading picks up the server's stored max rather than trusting the requested
                // value.
                await LoadDevicesAsync(info.StoreId);
            }
            catch (Exception ex) { _main.ShowToast("خطأ: " + ex.Message, false); }
        }

        /// <summary>الوقت الراجع من الخادم UTC ISO بعدين نحوّله للشكل العربي.</summary>
        private static string FormatWhen(string iso)
        {
            // A missing or unparsable timestamp shows a dash.
            if (string.IsNullOrWhiteSpace(iso)) return "—";
            if (!DateTimeOffset.TryParse(iso, out var d)) return "—";
            // DateTimeOffset subtraction compares absolute instants, so the offset in the server's
            // ISO string is honoured. A timestamp in the future gives a negative span and reads as
            // "now".
            var ago = DateTimeOffset.Now - d;
            // Worked cases: 1 minute ago reads as now, 45 minutes as 45 minutes, 90 minutes as 1
            // hour (TotalHours 1.5 truncated), 3 days as 3 days, and 45 days or more as a local
            // yyyy-MM-dd date.
            if (ago.TotalMinutes < 2) return "الآن";
            if (ago.TotalMinutes < 60) return $"منذ {(int)ago.TotalMinutes} دقيقة";
            if (ago.TotalHours < 24) return $"منذ {(int)ago.TotalHours} ساعة";
            if (ago.TotalDays < 30) return $"منذ {(int)ago.TotalDays} يوم";
            return d.ToLocalTime().ToString("yyyy-MM-dd");
        }

        // البريد المربوط بالمفتاح، عليه بتوصل المفاتيح الجديدة.
        private async void LoadOwnerEmailAsync(string storeId)
        {
            try
            {
                // The three outcomes are kept apart: no connection, a server refusal with its own
                // message, and success.
                var (ok, res) = await ServiceHost.License.GetOwnerEmailAsync(storeId);
                if (!ok)
                {
                    ShowOwnerEmail(null, "تعذّر قراءة البريد، مفيش اتصال.");
                    return;
                }
                if (res?["ok"]?.GetValue<bool?>() != true)
                {   // الخادم هو اللي رفض، مش الشبكة.
                    ShowOwnerEmail(null, res?["message"]?.ToString() ?? "تعذّر قراءة البريد.");
                    return;
                }
                // An empty string, not null, means the read succeeded but no email is linked;
                // ShowOwnerEmail then shows the prompt to add one.
                ShowOwnerEmail(res?["email"]?.ToString() ?? "");
            }
            catch (Exception ex) { ShowOwnerEmail(null, "تعذّر قراءة البريد: " + ex.Message); }
        }

        private void ShowOwnerEmail(string email, string error = null)
        {
            // Hide any earlier status first, so a successful read never leaves an old error
            // visible.
            OwnerEmailStatus.Visibility = Visibility.Collapsed;

            // error == null بس هو اللي يعني «اتقري كويس». أي نص هنا = عطل حقيقي.
            if (error != null)
            {
                OwnerEmailText.Text = "—";
                OwnerEmailText.Foreground = (Brush)FindResource("MutedBrush");
                OwnerEmailEditButton.Visibility = Visibility.Collapsed;
                OwnerEmailStatus.Text = error;
                OwnerEmailStatus.Foreground = (Brush)FindResource("MutedBrush");
                OwnerEmailStatus.Visibility = Visibility.Visible;
                return;
            }

            // Only reached on success, so _ownerEmail is never overwritten by a failed read.
            _ownerEmail = email ?? "";
            bool has = !string.IsNullOrWhiteSpace(_ownerEmail);
            OwnerEmailText.Text = has ? _ownerEmail : "مفيش بريد مربوط، ضيفه عشان توصلك المفاتيح";
            OwnerEmailText.Foreground = (Brush)FindResource(has ? "AccentBrush" : "DangerBrush");
            // نحط الإيميل في LTR، وإلا يتقلب مع باقي الصف العربي.
            OwnerEmailText.FlowDirection = has ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            OwnerEmailEditLabel.Text = has ? "تعديل" : "إضافة بريد";
            // التعديل عمل إداري.
            OwnerEmailEditButton.Visibility = Perm.Allowed("settings:full") ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OwnerEmailEdit_Click(object sender, RoutedEventArgs e)
        {
            // DenyAndWarn returns true when the user lacks full settings permission, and the edit
            // mode is then never opened.
            if (ServiceHost.Employee.DenyAndWarn("settings", PermLevel.Full)) return;
            OwnerEmailBox.Text = _ownerEmail;
            SetOwnerEmailEditing(true);
            OwnerEmailBox.Focus();
            OwnerEmailBox.SelectAll();
        }

        private void OwnerEmailCancel_Click(object sender, RoutedEventArgs e) => SetOwnerEmailEditing(false);

        private void OwnerEmailBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter reuses the save handler, so validation and permission checks run the same way
            // as for a click.
            if (e.Key == Key.Enter) OwnerEmailSave_Click(sender, e);
            else if (e.Key == Key.Escape) SetOwnerEmailEditing(false);
        }

        private void SetOwnerEmailEditing(bool editing)
        {
            OwnerEmailView.Visibility = editing ? Visibility.Collapsed : Visibility.Visible;
            // The edit button is hidden while editing and for anyone without full settings
            // permission.
            OwnerEmailEditButton.Visibility = editing || !Perm.Allowed("settings:full")
                ? Visibility.Collapsed : Visibility.Visible;
            OwnerEmailBox.Visibility = editing ? Visibility.Visible : Visibility.Collapsed;
            OwnerEmailEditActions.Visibility = editing ? Visibility.Visible : Visibility.Collapsed;
            // Leaving edit mode also hides any leftover validation or save message.
            if (!editing) OwnerEmailStatus.Visibility = Visibility.Collapsed;
        }

        private async void OwnerEmailSave_Click(object sender, RoutedEventArgs e)
        {
            if (ServiceHost.Employee.DenyAndWarn("settings", PermLevel.Full)) return;
            var info = ServiceHost.License.GetLocalInfo();
            if (info == null) return;

            string email = OwnerEmailBox.Text.Trim();
            if (!Regex.IsMatch(email, @"^[^\s@]+@[^\s@]+\.[^\s@]+$"))
            {
                ShowOwnerEmailStatus("اكتب بريدًا إلكترونيًا صحيحًا.", false);
                return;
            }

            // Passing null selects the muted colour for an in-progress message.
            ShowOwnerEmailStatus("جارٍ الحفظ…", null);
            try
            {
                var (ok, res) = await ServiceHost.License.SetOwnerEmailAsync(info.StoreId, email);
                if (!ok) { ShowOwnerEmailStatus("تعذّر الاتصال بالخادم.", false); return; }
                if (res?["ok"]?.GetValue<bool?>() != true)
                {
                    ShowOwnerEmailStatus(res?["message"]?.ToString() ?? "تعذّر حفظ البريد", false);
                    return;
                }
                SetOwnerEmailEditing(false);
                // Prefers the email echoed by the server and falls back to the typed value.
                ShowOwnerEmail(res?["email"]?.ToString() ?? email);
                _main.ShowToast("تم حفظ البريد المربوط بالمفتاح", true);
            }
            catch (Exception ex) { ShowOwnerEmailStatus("تعذّر حفظ البريد: " + ex.Message, false); }
        }

        /// <summary>
        /// The tri-state colour: null is muted for progress, true is accent, false is danger.
        /// </summary>
        private void ShowOwnerEmailStatus(string text, bool? success)
        {
            OwnerEmailStatus.Text = text;
            OwnerEmailStatus.Foreground = (Brush)FindResource(
                success == null ? "MutedBrush" : success == true ? "AccentBrush" : "DangerBrush");
            OwnerEmailStatus.Visibility = Visibility.Visible;
        }

        // ==================== إعادة تعيين المفتاح ====================
        // صاحب المتجر ممكن يوقف المفتاح الحالي ويصدر مفتاح جديد يتبعت على البريد المربوط.

        private async void ResetKey_Click(object sender, RoutedEventArgs e)
        {
            // Also checked here, not only by hiding the reset box, because the handler can run for
            // any user who reaches the button.
            if (ServiceHost.Employee.DenyAndWarn("settings", PermLevel.Full)) return;     // إدارة بحتة
            var info = ServiceHost.License.GetLocalInfo();
            if (info == null) return;

            // المفتاح الجديد بيروح على البريد المربوط، فلو مفيش بريد مربوط بالمفتاح، التطبيق يعترض
            // قبل ما يكلّم الخادم.
            if (string.IsNullOrWhiteSpace(_ownerEmail))
            {
                MessageDialog.Show("مفيش بريد مربوط بالمفتاح، والمفتاح الجديد هيتبعت على البريد ده.\n\n" +
                                   "ضيف بريدك من «إضافة بريد» فوق الأول.",
                                   "محتاج بريد أول", icon: MessageBoxImage.Warning);
                return;
            }

            string confirmText =
                "هيتم إصدار مفتاح تفعيل جديد لمتجرك، والمفتاح الحالي هيتوقف فورًا على كل الأجهزة (هتحتاج تفعّل باقي أجهزتك بالمفتاح الجديد).\n\n" +
                "المفتاح الجديد هيتبعت على: " + _ownerEmail + "\n\nتكمل؟";
            if (MessageDialog.Show(confirmText, "إعادة تعيين المفتاح", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // Disabled to stop a second reset while one is running; the finally block re-enables
            // it on every path.
            ResetKeyButton.IsEnabled = false;
            ResetKeyStatus.Foreground = (Brush)FindResource("MutedBrush");
            ResetKeyStatus.Text = "جارٍ إصدار المفتاح الجديد...";
            try
            {
                var (ok, res) = await ServiceHost.License.ResetStoreKeyAsync(info.StoreId);
                if (!ok) { ShowResetStatus("تعذّر الاتصال بالخادم. تأكّد من الإنترنت وحاول مجددًا.", false); return; }
                if (res?["ok"]?.GetValue<bool?>() != true)
                {
                    ShowResetStatus(res?["message"]?.ToString() ?? "تعذّر إصدار مفتاح جديد", false);
                    return;
                }

                string newKey = res?["key"]?.ToString() ?? "";
                // Only an explicit true counts as emailed.
                bool emailed = res?["emailSent"]?.GetValue<bool?>() == true;
                string email = res?["email"]?.ToString() ?? "";

                // نفعّل المفتاح الجديد على الجهاز الحالي، عشان ما يضطرش الأونر يكتبه من عنده.
                var act = await ServiceHost.License.ActivateAsync(
                    newKey, info.StoreId, ServiceHost.Session.StoreName ?? "");
                if (!act.Ok)
                {
                    // المفتاح اتغيّر على الخادم لكن تفعيله هنا فشل، لازم نقول للمستخدم
                    // يستخدم المفتاح الجديد بدل القديم اللي بقى متوقف.
                    bool copied = TryCopyToClipboard(newKey);
                    // The message tail depends on the response: when the key was emailed and an
                    // address came back it names that address, otherwise it tells the user to save
                    // the key now.
                    ShowResetStatus($"تم إصدار المفتاح الجديد «{newKey}» لكن تعذّر تفعيله على الجهاز ده: {act.Message}" +
                        (copied ? "، نسخناه للحافظة." : "") +
                        (emailed && email.Length > 0 ? $" وأُرسل كذلك إلى {email}." : " احفظه فورًا: المفتاح القديم اتوقف خلاص."), false);
                    return;
                }

                // Redraws the license section so the key field shows the newly activated key.
                LoadLicenseInfo();
                ShowResetStatus("تم إصدار مفتاح جديد وتفعيله على هذا الجهاز." +
                    (emailed && email.Length > 0 ? $" وأُرسل إلى {email}." : " اكتبه من خانة المفتاح بالأعلى للأجهزة الأخرى."), true);
                _main.ShowToast("تم إصدار مفتاح جديد لمتجرك", true);
            }
            catch (Exception ex) { ShowResetStatus("خطأ: " + ex.Message, false); }
            finally { ResetKeyButton.IsEnabled = true; }
        }

        // نسخ المفتاح اللي المستخدم بيشوفه بضغطة بدل تحديده يدوي
        private void CopyLicenseKey_Click(object sender, RoutedEventArgs e)
        {
            string key = LicKeyText.Text?.Trim() ?? "";
            // A dash is what LoadLicenseInfo shows when nothing is activated, so there is nothing
            // to copy.
            if (string.IsNullOrWhiteSpace(key) || key == "—") return;
            bool ok = TryCopyToClipboard(key);
            _main.ShowToast(ok ? "اتنسخ المفتاح ✓" : "تعذّر النسخ، الحافظة مشغولة", ok);
        }

        private static bool TryCopyToClipboard(string text)
        {
            // Clipboard.SetText can throw when another process holds the clipboard; that case is
            // reported as false rather than raised.
            try { System.Windows.Clipboard.SetText(text); return true; }
            catch { return false; }
        }

        private void ShowResetStatus(string text, bool good)
        {
            ResetKeyStatus.Foreground = (Brush)FindResource(good ? "AccentBrush" : "DangerBrush");
            ResetKeyStatus.Text = text;
        }

        private void RefreshDevices_Click(object sender, RoutedEventArgs e)
        {
            var info = ServiceHost.License.GetLocalInfo();
            if (info != null) _ = LoadDevicesAsync(info.StoreId);
        }

        private async void RemoveDevice_Click(object sender, RoutedEventArgs e)
        {
            // The device id comes from the clicked element's Tag; a missing, non-string or empty
            // Tag makes the click do nothing.
            if (sender is not FrameworkElement fe || fe.Tag is not string deviceId || string.IsNullOrEmpty(deviceId)) return;
            var info = ServiceHost.License.GetLocalInfo();
            if (info == null) return;

            var confirm = MessageDialog.Show(
                "فصل الجهاز هيمنعه من استخدام المفتاح، وهيتقفل عنده التطبيق عند أول تحقق. متأكد؟",
                "تأكيد فصل الجهاز", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;

            try
            {
                var (ok, res) = await ServiceHost.License.RemoveDeviceAsync(info.StoreId, deviceId);
                if (!ok) { _main.ShowToast("تعذّر الاتصال بالخادم", false); return; }
                if (res?["ok"]?.GetValue<bool?>() != true)
                {
                    _main.ShowToast(res?["message"]?.ToString() ?? "تعذّر فصل الجهاز", false);
                    return;
                }
                _main.ShowToast("تم فصل الجهاز", true);
                // Reloading updates the list, the used count and the capacity buttons after the
                // removal.
                await LoadDevicesAsync(info.StoreId);
            }
            catch (Exception ex) { _main.ShowToast("خطأ: " + ex.Message, false); }
        }

        private async void DeactivateLicense_Click(object sender, RoutedEventArgs e)
        {
            // المفتاح مربوط بالمتجر، فبنفصل الاتنين مع بعض، والتطبيق بيسترجعه تلقائيًا أول ما يفتح.
            var confirm = MessageDialog.Show(
                $"هيتفصل المتجر والمفتاح مع بعض، مفيش فصل لواحد منهم لوحده، لأن مفتاحك مبصوم على متجرك والتطبيق بيسترجعه تلقائيًا من {AppText.Platform} أول ما يفتح.\n\n" +
                "هترجع لشاشة الربط زي أول مرة، وترجع تشتغل بضغطة «ربط المتجر»، مش هتحتاج تكتب المفتاح.\n\nمتأكد؟",
                "تأكيد فصل المتجر", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;

            // The actual detach of store and license is done by the main window.
            await _main.DetachLicenseAsync();
        }

        // ==================== النسخة الاحتياطية ====================
        private void BackupCancel_Click(object sender, RoutedEventArgs e) => _backupCts?.Cancel();

        private async void BackupExport_Click(object sender, RoutedEventArgs e)
        {
            if (_backupCts != null) return;
            if (!ServiceHost.Session.IsConnected) { MessageDialog.Show("المتجر غير مربوط.", "تنبيه", icon: MessageBoxImage.Warning); return; }

            // Exports consume the trial's "backups" quota; when none is left, the plan's limit
            // message is shown and no file dialog opens.
            if (ServiceHost.Trial.Remaining("backups") == 0)
            { MessageDialog.Show(ServiceHost.Plan.LimitMessage("backups"), "النسخة التجريبية", icon: MessageBoxImage.Information); return; }
            var dlg = new SaveFileDialog { Title = "حفظ نسخة احتياطية", Filter = "نسخة احتياطية (*.json)|*.json", FileName = $"store-backup-{DateTime.Now:yyyy-MM-dd-HHmm}.json" };
            if (dlg.ShowDialog() != true) return;

            // A fresh token source for every run; setting it also marks the page busy for the
            // guard at the top of both handlers.
            _backupCts = new CancellationTokenSource();
            SetBackupBusy(true);
            // Progress<T> captures the UI synchronization context when it is created here, so
            // ReportBackupProgress runs on the UI thread and can touch controls.
            var progress = new Progress<BackupProgressInfo>(ReportBackupProgress);

            try
            {
                var res = await ServiceHost.Backup.ExportAsync(dlg.FileName, progress, _backupCts.Token);
                // Counted as soon as ExportAsync returns, including partial exports; a cancelled
                // or failed export does not use up quota.
                ServiceHost.Trial.Add("backups", 1);
                if (res.Failed > 0)
                {
                    // فيه منتجات ماتصدرتش، لازم نقول الصراحة عشان ما يثقش في ملف ناقص.
                    BackupStatus.Foreground = (Brush)FindResource("DangerBrush");
                    BackupStatus.Text = $"⚠ تم تصدير {res.Exported} من {res.Total} منتج، فشل {res.Failed}. النسخة ناقصة.";
                    _main.ShowToast($"النسخة ناقصة: فشل تصدير {res.Failed} منتج", false);
                    return;
                }
                BackupStatus.Foreground = (Brush)FindResource("AccentBrush");
                BackupStatus.Text = $"✅ تم تصدير {res.Exported} منتج";
                _main.ShowToast($"تم حفظ نسخة احتياطية ({res.Exported} منتج)", true);
            }
            catch (OperationCanceledException) { ShowBackupCancelled(); }
            catch (Exception ex) { BackupStatus.Foreground = (Brush)FindResource("DangerBrush"); BackupStatus.Text = "❌ " + ex.Message; }
            finally { _backupCts?.Dispose(); _backupCts = null; SetBackupBusy(false); }
        }

        private async void BackupRestore_Click(object sender, RoutedEventArgs e)
        {
            if (_backupCts != null) return;
            if (!ServiceHost.Session.IsConnected) { MessageDialog.Show("المتجر غير مربوط.", "تنبيه", icon: MessageBoxImage.Warning); return; }

            var dlg = new OpenFileDialog { Title = "اختر ملف النسخة الاحتياطية", Filter = "نسخة احتياطية (*.json)|*.json" };
            if (dlg.ShowDialog() != true) return;

            // The user confirms before any item is created; declining returns before the busy
            // state is set.
            if (MessageDialog.Show("هيعيد إنشاء المنتجات الناقصة من النسخة (مايكررش الموجود بنفس الـ SKU). تكمل؟",
                    "استرجاع", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            _backupCts = new CancellationTokenSource();
            SetBackupBusy(true);
            var progress = new Progress<BackupProgressInfo>(ReportBackupProgress);

            try
            {
                // Unlike export, restore does not check or consume the trial quota.
                var res = await ServiceHost.Backup.RestoreAsync(dlg.FileName, progress, _backupCts.Token);
                if (res.Failed > 0)
                {
                    BackupStatus.Foreground = (Brush)FindResource("DangerBrush");
                    BackupStatus.Text = $"⚠ أُنشئ {res.Created} · تخطّى {res.Skipped} · فشل {res.Failed}، الاسترجاع ناقص.";
                    _main.ShowToast($"الاسترجاع ناقص: فشل {res.Failed} منتج", false);
                    return;
                }
                BackupStatus.Foreground = (Brush)FindResource("AccentBrush");
                BackupStatus.Text = $"✅ أُنشئ {res.Created} · تخطّى {res.Skipped}";
                _main.ShowToast($"اكتمل الاسترجاع، أُنشئ {res.Created} منتج", true);
            }
            catch (OperationCanceledException) { ShowBackupCancelled(); }
            catch (Exception ex) { BackupStatus.Foreground = (Brush)FindResource("DangerBrush"); BackupStatus.Text = "❌ " + ex.Message; }
            finally { _backupCts?.Dispose(); _backupCts = null; SetBackupBusy(false); }
        }

        private void ShowBackupCancelled()
        {
            BackupStatus.Foreground = (Brush)FindResource("MutedBrush");
            BackupStatus.Text = "تم الإيقاف.";
        }

        private void ReportBackupProgress(BackupProgressInfo p)
        {
            BackupProgress.IsIndeterminate = false;
            // A zero total shows only the label and avoids dividing by zero. Otherwise Done 3 of
            // Total 8 gives 300/8 = 37.5, truncated to 37%.
            if (p.Total > 0)
            {
                int pct = (int)(p.Done * 100.0 / p.Total);
                BackupProgress.Value = pct;
                BackupStatus.Text = $"{p.Label} {p.Done}/{p.Total}، {pct}%";
            }
            else
            {
                BackupProgress.Value = 0;
                BackupStatus.Text = p.Label;
            }
        }

        private void SetBackupBusy(bool busy)
        {
            BackupExportButton.IsEnabled = !busy;
            BackupRestoreButton.IsEnabled = !busy;
            BackupCancelButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            BackupProgress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            // Each run starts with a determinate bar at zero and a muted status colour, replacing
            // the colour left by the previous run's result.
            if (busy)
            {
                // الشريط يبدأ من صفر.
                BackupStatus.Foreground = (Brush)FindResource("MutedBrush");
                BackupProgress.IsIndeterminate = false;
                BackupProgress.Value = 0;
            }
        }

        // ==================== تشخيص الأخطاء ====================
        private void ExportDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                // The zip is written to the user's desktop with a minute-resolution timestamp in
                // its name; a second export in the same minute overwrites the first.
                string outFile = Path.Combine(desktop, $"MT-Manager-Diagnostics-{DateTime.Now:yyyyMMdd-HHmm}.zip");

                var info = new StringBuilder();
                info.AppendLine("MT Manager، Diagnostics");
                info.AppendLine($"Date: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                info.AppendLine($"App Version: {ServiceHost.Profile.AppVersion} (build {ServiceHost.Profile.AppVersionCode})");
                info.AppendLine($"OS: {Environment.OSVersion} / {System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}");
                info.AppendLine($".NET: {System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}");
                info.AppendLine($"Platform URL: {LicenseConfig.ResolvePlatformBaseUrl()}");
                var session = ServiceHost.Session;
                info.AppendLine($"Store connected: {session.IsConnected}");
                info.AppendLine($"Store name: {session.StoreName ?? "-"}");
                var licInfo = ServiceHost.License.GetLocalInfo();
                // Only the store id, type and dates of the license are written; the key itself is
                // not included.
                info.AppendLine(licInfo == null ? "License: not activated locally" :
                    $"License: store={licInfo.StoreId}, type={licInfo.LicenseType}, subEnd={licInfo.SubscriptionEnd}, graceUntil={licInfo.GraceUntil}");
                var ai = ServiceHost.AiSettings.Current;
                info.AppendLine($"AI: provider={ai.Provider}, model={(string.IsNullOrWhiteSpace(ai.Model) ? "(default)" : ai.Model)}, configured={ServiceHost.AiTranslator.IsConfigured}");
                info.AppendLine($"Import sites: {ServiceHost.ImportRegistry.Sites.Count}");

                // The nested usings dispose the archive before the stream, so the zip's central
                // directory is written before the file closes.
                using (var fs = new FileStream(outFile, FileMode.Create))
                using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
                {
                    AddTextEntry(zip, "info.txt", info.ToString());
                    // Both the current log and the rotated ".1" file are run through Logger.Scrub
                    // before they go into the archive.
                    AddScrubbedTextFile(zip, Logger.FilePath, "log.txt");
                    AddScrubbedTextFile(zip, Logger.FilePath + ".1", "log.previous.txt");
                }

                DiagStatus.Foreground = (Brush)FindResource("AccentBrush");
                DiagStatus.Text = "✅ تم التصدير على سطح المكتب";
                // explorer.exe with /select opens the desktop folder with the new file
                // highlighted; a failure is ignored because the export has already succeeded.
                try { Process.Start("explorer.exe", "/select,\"" + outFile + "\""); } catch { }
            }
            catch (Exception ex)
            {
                DiagStatus.Foreground = (Brush)FindResource("DangerBrush");
                DiagStatus.Text = "❌ " + ex.Message;
            }
        }

        private static void AddTextEntry(ZipArchive zip, string entryName, string content)
        {
            // ZipArchive in Create mode allows only one open entry at a time, so the writer and
            // entry stream are disposed before this method returns and the next entry is created.
            using var stream = zip.CreateEntry(entryName).Open();
            using var sw = new StreamWriter(stream, Encoding.UTF8);
            sw.Write(content);
        }

        private static void AddScrubbedTextFile(ZipArchive zip, string path, string entryName)
        {
            try
            {
                if (!File.Exists(path)) return;
                string text;
                // FileShare.ReadWrite lets the log be read while the logger still has it open for
                // writing.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(fs, Encoding.UTF8))
                    text = reader.ReadToEnd();
                AddTextEntry(zip, entryName, Logger.Scrub(text));
            }
            catch (Exception ex) { AddTextEntry(zip, entryName + ".error.txt", "تعذّر إضافة " + entryName + ": " + ex.Message); }
        }

        // ==================== حالة الانتظار ====================
        private void SetWaiting(bool waiting)
        {
            // Set first, so the next click on ConnectButton sees the new state.
            _waiting = waiting;

            if (waiting)
            {
                // نعرض زرار الإلغاء طول فترة الاستنى عشان المستخدم يقدر يوقف لو فتح المتصفح ومش عايز يكمّل
                ConnectButton.Content = "✕ إلغاء الانتظار";
                ConnectButton.Visibility = Visibility.Visible;
                BusyText.Text = "في انتظار الموافقة في المتصفح...";
                BusyText.Visibility = Visibility.Visible;
            }
            else
            {
                BusyText.Visibility = Visibility.Collapsed;
                // Clearing the wait redraws the whole status, which restores the connect button's
                // label and visibility from the session.
                UpdateUi();
            }
        }
    }
}
