/*
 * Lets the store owner list, create, edit, block and delete employee accounts through the license
 * service, and set each employee's per-module permissions, allowed branches, order payment filter,
 * chat scope and device cap. OnLoaded checks IsMaster, then LoadEmployeesAsync fills _rows from
 * the server's JSON. A row click or Add calls OpenEditor, which fills the form and rebuilds
 * _matrix, _payments, the branch checks and the device list. Save_Click turns that state into a
 * payload for create or update. After a create, ShowCreated stores the new key, name and email in
 * the _created fields that the copy and email actions read. ListPanel, EditorPanel and
 * CreatedPanel are switched so that each method that changes panels leaves only one of them
 * visible.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelveRo.Core.Services.Auth;

namespace MelveRo.Core.Views
{
    // صفحة إدارة الموظفين، موجودة للمالك فقط.
    public partial class EmployeesPage : Page
    {
        /// <summary>
        /// Only used to raise toasts and success or error messages on the hosting window.
        /// </summary>
        private readonly MainWindow _main;
        /// <summary>
        /// Read again on every access from the local license info, and empty when there is none.
        /// Every license call on this page receives it as it is.
        /// </summary>
        private string StoreId => ServiceHost.License.GetLocalInfo()?.StoreId ?? "";
        private readonly ObservableCollection<EmployeeRowVM> _rows = new ();
        private readonly ObservableCollection<ModulePermVM> _matrix = new ();
        private readonly ObservableCollection<BranchPickVM> _branches = new ();
        private readonly ObservableCollection<PaymentPickVM> _payments = new ();
        /// <summary>
        /// Besides choosing between create and update in Save_Click, this decides whether
        /// maxDevices is sent and whether device removal is allowed.
        /// </summary>
        private string? _editId; // null = إنشاء موظف جديد

        // فروع المتجر بتتحمّل لما يفتح محرّر الموظف أول مرة بس.
        private bool _branchesLoaded;

        private const string DownloadUrl = "https://app.example/download/latest";

        /// <summary>
        /// These three fields feed RefreshEmpCapUi. OpenEditor sets the last two from the selected
        /// row, and the device count comes from LoadEmpDevices.
        /// </summary>
        private int _empDeviceCount;                // عدد الأجهزة المتسجّلة حاليًا.
        private int _empSelfMax = 5;                 // أقصى سقف مسموح للموظف.
        private int _empCap = 1;                     // السقف الحالي اللي هيتحفظ (ستيبر).

        /// <summary>
        /// Display row for one registered device of the employee being edited, rebuilt from JSON by
        /// LoadEmpDevices.
        /// </summary>
        public sealed class EmpDeviceVM
        {
            public string DeviceId { get; init; } = "";
            public string Name { get; init; } = "";
            public string LastSeenText { get; init; } = "";
        }
        /// <summary>
        /// Set only in the create branch of Save_Click. EmailKey_Click does nothing while it is
        /// blank.
        /// </summary>
        private string _createdEmail = "";   // ⬅️ إيميل الموظف اللي اتعمل دلوقتي
        private string _createdName = "";     // الاسم نفسه، عشان محتاجينه بعد ما الفورم يتمسح وقت بعت الرسالة
        private string _createdKey = "";      // المفتاح اللي اتولّد دلوقتي، مرجع الرسالة بدل ما نعتمد على NewKeyBox.

        private bool _keyEmailSent;       // الزر ما ينفعش يتكرر بعد نجاح الإرسال مرة واحدة.

        /// <summary>
        /// All four lists are bound before the page loads. _empDevices is initialised by its field
        /// initializer before this body runs, even though it is declared further down.
        /// </summary>
        public EmployeesPage(MainWindow main)
        {
            _main = main;
            InitializeComponent();
            EmpList.ItemsSource = _rows;
            PermMatrix.ItemsSource = _matrix;
            BranchList.ItemsSource = _branches;
            EmpDevicesList.ItemsSource = _empDevices;
            // Loading is deferred to the Loaded event, so the permission check and the network
            // call run only once the page is in the visual tree.
            Loaded += OnLoaded;
        }

        /// <summary>
        /// A non-master user gets the denied panel and the method returns before any employee data
        /// is requested.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (!ServiceHost.Employee.IsMaster)
            {
                DeniedPanel.Visibility = Visibility.Visible;
                ListPanel.Visibility = Visibility.Collapsed;
                AddBtn.Visibility = Visibility.Collapsed;
                CountChip.Visibility = Visibility.Collapsed;
                return;
            }
            await LoadEmployeesAsync();
        }

        /// <summary>
        /// Switches to the list first so that any error hint shows on the visible panel. A
        /// transport failure (!ok) and a server rejection (ok flag not true, with its message if
        /// present) are reported separately. _rows is cleared only after a successful reply, so a
        /// failed refresh keeps the previous rows on screen.
        /// </summary>
        private async Task LoadEmployeesAsync()
        {
            ShowList();
            var (ok, data) = await ServiceHost.License.ListEmployeesAsync(StoreId);
            if (!ok)
            {
                ListHint.Text = "تعذّر الاتصال بخادم الترخيص. تأكّد من الإنترنت وحاول مجددًا.";
                ListHint.Visibility = Visibility.Visible;
                return;
            }
            if (data == null || data["ok"]?.GetValue<bool?>() != true)
            {
                ListHint.Text = data?["message"]?.ToString() ?? "تعذّر جلب الموظفين.";
                ListHint.Visibility = Visibility.Visible;
                return;
            }
            ListHint.Visibility = Visibility.Collapsed;
            _rows.Clear();
            if (data["employees"] is JsonArray arr)
            {
                foreach (var node in arr)
                {
                    if (node is JsonObject o) _rows.Add(new EmployeeRowVM(o));
                }
            }
            // The server's limit defaults to 20 when absent. For example, 3 employees with max 20
            // show "3 / 20" and leave Add enabled, while 20 of 20 disables Add.
            var max = data["max"]?.GetValue<int?>() ?? 20;
            CountText.Text = $"{_rows.Count} / {max}";
            EmptyState.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            AddBtn.IsEnabled = _rows.Count < max;
        }

        /// <summary>
        /// Unlike LoadEmployeesAsync, this also leaves EmptyState and ListHint untouched.
        /// </summary>
        private async Task LoadEmployeesInBackgroundAsync()
        {
            // نفس LoadEmployeesAsync بس من غير ما نعمل ShowList (تفضل
            // لوحة "تم الحفظ" مفتوحة للمالك) ومن غير ما نعرض رسائل خطأ
            // مزعجة، التحديث ده مش شرط أساسي لنجاح العملية.
            var (ok, data) = await ServiceHost.License.ListEmployeesAsync(StoreId);
            // Any failure ends the refresh silently and keeps the current rows.
            if (!ok || data == null) return;
            if (data["ok"]?.GetValue<bool?>() != true) return;
            _rows.Clear();
            if (data["employees"] is JsonArray arr)
            {
                foreach (var node in arr)
                {
                    if (node is JsonObject o) _rows.Add(new EmployeeRowVM(o));
                }
            }
            var max = data["max"]?.GetValue<int?>() ?? 20;
            CountText.Text = $"{_rows.Count} / {max}";
            AddBtn.IsEnabled = _rows.Count < max;
        }

        /// <summary>
        /// Puts the page in list mode by showing ListPanel and hiding the editor and the
        /// created-key panel.
        /// </summary>
        private void ShowList()
        {
            ListPanel.Visibility = Visibility.Visible;
            EditorPanel.Visibility = Visibility.Collapsed;
            CreatedPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Passing null puts the editor into create mode: empty fields, all levels 0, no device
        /// section.
        /// </summary>
        private void Add_Click(object sender, RoutedEventArgs e) => OpenEditor(null);

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            // The button sits inside the row template, so its DataContext is the row's view model.
            if ((sender as FrameworkElement)?.DataContext is EmployeeRowVM vm) OpenEditor(vm);
        }

        private void Row_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // النقر على الصف كله بيفتح محرّر الموظف.
            if (!RowInteraction.IsRowActivation(e)) return;
            // The row itself carries its view model in Tag. The editor opens only for clicks that
            // RowInteraction.IsRowActivation accepts.
            if ((sender as FrameworkElement)?.Tag is EmployeeRowVM vm) OpenEditor(vm);
        }

        /// <summary>
        /// Steps run in a fixed order. Text fields come first, then the permission matrix, chat
        /// scope and payments. UpdateOptionalSections runs only after the matrix exists, because it
        /// reads levels from it. The device section follows, then the panel switch. Branch checks
        /// are applied last, after EnsureBranchesAsync, so the editor is already visible while
        /// branches load.
        /// </summary>
        private async void OpenEditor(EmployeeRowVM? vm)
        {
            _editId = vm?.Id;
            EditorTitle.Text = vm == null ? "موظف جديد" : "تعديل موظف";
            NameBox.Text = vm?.Name ?? "";
            RoleBox.Text = vm?.Role ?? "";
            EmailBox.Text = vm?.Email ?? "";
            PhoneBox.Text = vm?.Phone ?? "";
            EditorError.Text = "";
            CreatedPanel.Visibility = Visibility.Collapsed;

            // نفس قائمة الموديولات (AppModule.All).
            _matrix.Clear();
            foreach (var m in AppModule.All)
            {
                // An existing employee's stored level is used. A new employee gets DefaultLevel,
                // which is 0.
                var lvl = vm?.LevelOf(m.Key) ?? DefaultLevel(m.Key);
                var options = OptionsFor(m);
                // The stored level is reduced to one the module offers. For example, a stored
                // "full" (3) on reviews, when feedback writing is unsupported, becomes 1 because
                // only levels up to 1 remain.
                var pv = new ModulePermVM { Key = m.Key, Label = m.Label, Options = options, Level = ClampToOptions(options, lvl) };
                // Each new row VM gets its own handler, so changing a level in the matrix
                // immediately shows or hides the chat and order sections. The old VMs leave the
                // collection when it is cleared.
                pv.PropertyChanged += (_, ev) => { if (ev.PropertyName == nameof(ModulePermVM.Level)) UpdateOptionalSections(); };
                _matrix.Add(pv);
            }

            // نطاق الدردشة قسم اختياري: بيظهر بس لو موديول الدردشة مفتوح.
            if (vm?.ChatScope == "assigned") ChatAssignedOpt.IsChecked = true;
            else ChatAllOpt.IsChecked = true; // افتراضي "جميع المحادثات".

            // A new employee starts with no payment method ticked.
            var currentPayments = vm?.OrderPayments
                ?? new System.Collections.Generic.List<string>();
            _payments.Clear();
            // Only keys listed in PaymentMethods get a checkbox. Save_Click sends back only the
            // ticked ones among them.
            foreach (var (key, label) in PaymentMethods)
            {
                _payments.Add(new PaymentPickVM
                {
                    Key = key,
                    Label = label,
                    IsChecked = currentPayments.Contains(key),
                });
            }
            PaymentFilterList.ItemsSource = _payments;

            UpdateOptionalSections();

            // أجهزة الموظف: بتظهر بس في صفحة تعديل موظف قائم فعلًا، مش في
            // صفحة إنشاء جديد.
            if (vm != null)
            {
                EmpDevicesSection.Visibility = Visibility.Visible;
                // In create mode these values are not reset, but they are harmless there because
                // Save_Click sends maxDevices only when editing.
                _empSelfMax = vm.SelfMax;
                _empCap = vm.MaxDevices;
                LoadEmpDevices(vm.Devices);
            }
            else
            {
                EmpDevicesSection.Visibility = Visibility.Collapsed;
            }

            ListPanel.Visibility = Visibility.Collapsed;
            EditorPanel.Visibility = Visibility.Visible;

            // Awaited after the editor is shown. On later opens it returns at once, because
            // branches are loaded only once per page instance.
            await EnsureBranchesAsync();
            var outlets = vm?.OutletBranchIds() ?? new HashSet<string>();
            // IDs are compared as strings, since BranchPickVM.Id is the branch's numeric Id
            // converted with ToString.
            foreach (var b in _branches) b.IsChecked = outlets.Contains(b.Id);
        }

        private readonly ObservableCollection<EmpDeviceVM> _empDevices = new ();

        /// <summary>
        /// Rebuilds the device list from the employee's JSON and skips non-object entries. A blank
        /// or missing name shows as a generic device label. The resulting count becomes the lower
        /// bound of the device cap, so the cap is recomputed at the end.
        /// </summary>
        private void LoadEmpDevices(JsonArray devices)
        {
            _empDevices.Clear();
            foreach (var node in devices)
            {
                if (node is not JsonObject o) continue;
                var deviceId = o["deviceId"]?.ToString() ?? "";
                // اسم جهاز فاضي بنعوّضه باسم عام.
                var name = o["name"]?.ToString();
                if (string.IsNullOrWhiteSpace(name)) name = "جهاز";
                _empDevices.Add(new EmpDeviceVM
                {
                    DeviceId = deviceId,
                    Name = name,
                    LastSeenText = "آخر نشاط: " + FormatWhen(o["lastSeenAt"]?.ToString()),
                });
            }
            _empDeviceCount = _empDevices.Count;
            EmpDevicesEmpty.Visibility = _empDeviceCount == 0 ? Visibility.Visible : Visibility.Collapsed;
            RefreshEmpCapUi();
        }

        private void RefreshEmpCapUi()
        {
            // أقل سقف مسموح = عدد الأجهزة المتسجّلة فعلًا (وعلى الأقل 1)،
            // وأعلى سقف = الحدّ الأقصى للموظف (افتراضيًا 5).
            _empCap = Math.Max(Math.Max(1, _empDeviceCount), Math.Min(_empSelfMax, _empCap));
            EmpCapValue.Text = _empCap.ToString();
            // These enable states mirror the bounds in the formula above, and the click handlers
            // below check the same conditions again.
            EmpCapPlus.IsEnabled = _empCap < _empSelfMax;
            EmpCapMinus.IsEnabled = _empCap > Math.Max(1, _empDeviceCount);
        }

        private void EmpCapIncrease_Click(object sender, RoutedEventArgs e)
        {
            // Steps up by one only while below the employee's maximum, then re-applies the bounds
            // and refreshes the buttons.
            if (_empCap < _empSelfMax) { _empCap++; RefreshEmpCapUi(); }
        }

        private void EmpCapDecrease_Click(object sender, RoutedEventArgs e)
        {
            // Steps down by one but never below the registered device count or 1.
            if (_empCap > Math.Max(1, _empDeviceCount)) { _empCap--; RefreshEmpCapUi(); }
        }

        /// <summary>
        /// Works only in edit mode with a non-empty device id in the button's Tag. On success the
        /// device list is rebuilt from the employee object in the reply, if present, which also
        /// recomputes the cap bounds. The employee list is then reloaded quietly so the row's
        /// Devices match.
        /// </summary>
        private async void EmpRemoveDevice_Click(object sender, RoutedEventArgs e)
        {
            if (_editId == null) return;
            if ((sender as FrameworkElement)?.Tag is not string deviceId || string.IsNullOrEmpty(deviceId)) return;
            try
            {
                var (ok, data) = await ServiceHost.License.RemoveEmployeeDeviceAsync(StoreId, _editId, deviceId);
                if (!ok) { _main.ShowToast("تعذّر الاتصال بالخادم", false); return; }
                if (data == null || data["ok"]?.GetValue<bool?>() != true)
                {
                    _main.ShowToast(data?["message"]?.ToString() ?? "تعذّر الفصل", false);
                    return;
                }
                _main.ShowToast("تم فصل الجهاز", true);
                if (data["employee"] is JsonObject emp && emp["devices"] is JsonArray devices)
                    LoadEmpDevices(devices);
                // Uses the background variant so the editor stays open instead of switching back
                // to the list.
                await LoadEmployeesInBackgroundAsync();   // صف الموظف في القائمة ياخد أجهزته الجديدة
            }
            catch (Exception ex) { _main.ShowToast("خطأ: " + ex.Message, false); }
        }

        /// <summary>
        /// Turns an ISO timestamp into a relative Arabic label. Blank or unparsable input gives a
        /// dash. For example, 90 minutes ago fails the minutes tests, and TotalHours 1.5 gives "1
        /// hour ago". A timestamp in the future gives a negative span and so reads as "now".
        /// Anything 30 days or older shows the local date.
        /// </summary>
        private static string FormatWhen(string? iso)
        {
            if (string.IsNullOrWhiteSpace(iso) || !DateTimeOffset.TryParse(iso, out var when)) return "—";
            var ago = DateTimeOffset.Now - when;
            if (ago.TotalMinutes < 2) return "الآن";
            if (ago.TotalMinutes < 60) return $"منذ {(int)ago.TotalMinutes} دقيقة";
            if (ago.TotalHours < 24) return $"منذ {(int)ago.TotalHours} ساعة";
            if (ago.TotalDays < 30) return $"منذ {(int)ago.TotalDays} يوم";
            return when.ToLocalTime().ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// The keys are the values stored in the employee's orderPayments, and the array order is
        /// the display order of the checkboxes.
        /// </summary>
        private static readonly (string Key, string Label)[] PaymentMethods =
        {
            ("bank", "تحويل بنكي"),
            ("cod", "الدفع عند الاستلام"),
            ("mada", "مدى"),
            ("credit_card", "بطاقة ائتمانية"),
            ("apple_pay", "Apple Pay"),
            ("stc_pay", "STC Pay"),
            ("tabby", "تابي (تقسيط)"),
            ("tamara", "تمارا (تقسيط)"),
            ("wallet", "محفظة العميل"),
        };

        /// <summary>
        /// Remembers the real key in _createdKey before filling the box. When DemoData.Enabled is
        /// on, the box shows a fixed literal instead, but KeyForSharing still prefers _createdKey.
        /// The email button is re-armed for each new employee, and it stays disabled when no email
        /// was entered.
        /// </summary>
        private void ShowCreated(string key, string name, string role, string email)
        {
            _createdKey = key;
            NewKeyBox.Text = MelveRo.Core.Services.Demo.DemoData.Enabled ? "MTSM-DEMO-3F7K-QX92-8LMR" : key;
            DownloadUrlBox.Text = DownloadUrl;
            // الاسم الأول، والدور بعده بفاصلة.
            CreatedWho.Text = string.IsNullOrWhiteSpace(role) ? name : $"{name}، {role}";
            EmailStatus.Text = string.IsNullOrWhiteSpace(email) ? "مفيش بريد للموظف، لو ضفته في بياناته تقدر تبعتله المفتاح مباشرة." : $"هيتبعت على: {email}";
            _keyEmailSent = false;
            EmailKeyText.Text = "ابعته على بريده";
            EmailKeyBtn.IsEnabled = !string.IsNullOrWhiteSpace(email);
            ListPanel.Visibility = Visibility.Collapsed;
            EditorPanel.Visibility = Visibility.Collapsed;
            CreatedPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Clears only the text fields, the error and _editId. The matrix, payments and branches
        /// are rebuilt by OpenEditor anyway. It is called after ShowCreated, so the created panel
        /// stays on screen.
        /// </summary>
        private void ResetEditorForm()
        {
            // بنمسح حقول النموذج عشان لو المالك ضغط "إضافة موظف آخر"
            // مايفضلش متعبّي ببيانات الموظف اللي اتحفظ حالًا.
            _editId = null;
            NameBox.Text = "";
            EmailBox.Text = "";
            PhoneBox.Text = "";
            RoleBox.Text = "";
            EditorError.Text = "";
        }

        /// <summary>
        /// Opens a fresh create-mode editor, without a list reload, straight from the created-key
        /// panel.
        /// </summary>
        private void AddAnother_Click(object sender, RoutedEventArgs e)
        {
            CreatedPanel.Visibility = Visibility.Collapsed;
            OpenEditor(null);
        }

        /// <summary>
        /// A full reload, which also calls ShowList and so closes the created-key panel.
        /// </summary>
        private async void BackToList_Click(object sender, RoutedEventArgs e)
        {
            await LoadEmployeesAsync();
        }

        private void CopyDownloadUrl_Click(object sender, RoutedEventArgs e)
        {
            CopyToClipboard(DownloadUrlBox.Text, "تم نسخ رابط التحميل ✓");
        }

        /// <summary>
        /// Builds a ready-to-send Arabic message from _createdName, KeyForSharing and the download
        /// box, with its lines joined by "\n".
        /// </summary>
        private void CopyAll_Click(object sender, RoutedEventArgs e)
        {
            var blob = string.Join("\n", new[]
            {
                $"أهلًا {_createdName}،",
                "ده حسابك على برنامج MT Manager لإدارة المتجر:",
                "",
                "مفتاح التفعيل: " + KeyForSharing,
                "تحميل البرنامج: " + DownloadUrlBox.Text,
                "",
                "الخطوات: حمّل البرنامج وثبّته، افتحه، والصق المفتاح في شاشة التفعيل.",
            });
            CopyToClipboard(blob, "تم نسخ الرسالة كاملة ✓");
        }

        /// <summary>
        /// Disabled while the request runs. A reply that is ok, or whose code is "already_sent",
        /// locks the button for good. A connection failure, another server error or an exception
        /// re-enables it so the owner can retry.
        /// </summary>
        private async void EmailKey_Click(object sender, RoutedEventArgs e)
        {
            if (_keyEmailSent || string.IsNullOrWhiteSpace(_createdEmail)) return;
            EmailKeyBtn.IsEnabled = false;
            EmailStatus.Text = "جارٍ الإرسال…";
            try
            {
                var (ok, data) = await ServiceHost.License.SendEmployeeKeyEmailAsync(StoreId, _createdEmail, _createdName, KeyForSharing);
                if (!ok) { EmailStatus.Text = "تعذّر الاتصال بالخادم، جرّب تاني."; EmailKeyBtn.IsEnabled = true; return; }
                var okFlag = data?["ok"]?.GetValue<bool?>() == true;
                var code = data?["code"]?.ToString() ?? "";
                // For example, a repeated send that the server answers with code "already_sent"
                // and ok false still locks the button, shows the server's message and skips the
                // success toast.
                if (okFlag || code == "already_sent")
                {
                    LockEmailButton(okFlag ? $"اتبعت على {_createdEmail} ✓" : (data?["message"]?.ToString() ?? "المفتاح اتبعت قبل كده."));
                    if (okFlag) _main.ShowToast("اتبعت المفتاح على بريد الموظف ✓", true);
                    return;
                }
                EmailStatus.Text = data?["message"]?.ToString() ?? "تعذّر الإرسال.";
                EmailKeyBtn.IsEnabled = true;
            }
            catch (Exception ex) { EmailStatus.Text = "تعذّر الإرسال: " + ex.Message; EmailKeyBtn.IsEnabled = true; }
        }

        /// <summary>
        /// Setting _keyEmailSent here makes EmailKey_Click return immediately on any further click
        /// until ShowCreated resets it.
        /// </summary>
        private void LockEmailButton(string status)
        {
            _keyEmailSent = true;
            EmailKeyBtn.IsEnabled = false;
            EmailKeyText.Text = "اتبعت ✓";
            EmailStatus.Text = status;
        }

        private void CopyNewKey_Click(object sender, RoutedEventArgs e) => CopyToClipboard(KeyForSharing, "تم نسخ المفتاح ✓");

        // مصدر النسخ/الإرسال الفعلي: _createdKey أولًا (المفتاح من رد
        // الإنشاء مباشرة)، وNewKeyBox كبديل.
        private string KeyForSharing => !string.IsNullOrEmpty(_createdKey) ? _createdKey : NewKeyBox.Text;

        /// <summary>
        /// Any exception from the clipboard call is reported as an error toast, and the success
        /// toast appears only after SetText returns.
        /// </summary>
        private void CopyToClipboard(string text, string toast)
        {
            try
            {
                Clipboard.SetText(text);
                _main.ShowToast(toast, true);
            }
            catch (Exception ex) { _main.ShowToast("تعذّر النسخ: " + ex.Message, false); }
        }

        /// <summary>
        /// Cancelling only switches panels. Nothing is reloaded, and the editor state remains until
        /// the next OpenEditor.
        /// </summary>
        private void CancelEdit_Click(object sender, RoutedEventArgs e) => ShowList();

        /// <summary>
        /// The action is the opposite of the row's current state. On failure without a server
        /// reply, data is null and the generic message is shown.
        /// </summary>
        private async void Block_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not EmployeeRowVM vm) return;
            var block = !vm.IsBlocked;
            var (ok, data) = await ServiceHost.License.SetEmployeeBlockedAsync(StoreId, vm.Id, block);
            if (ok && data?["ok"]?.GetValue<bool?>() == true)
            {
                _main.ShowToast(block ? "تم إيقاف الموظف" : "تم تفعيل الموظف", true);
                await LoadEmployeesAsync();
            }
            else _main.ShowToast(data?["message"]?.ToString() ?? "تعذّر تنفيذ الإجراء", false);
        }

        /// <summary>
        /// Deletion runs only when the owner answers Yes. A successful delete reloads the list and
        /// recalculates the count and Add state.
        /// </summary>
        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not EmployeeRowVM vm) return;
            if (MessageDialog.Show($"حذف الموظف «{vm.Name}» نهائيًا؟ لن يقدر يفتح البرنامج بمفتاحه بعد كده.", "حذف موظف",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            var (ok, data) = await ServiceHost.License.DeleteEmployeeAsync(StoreId, vm.Id);
            if (ok && data?["ok"]?.GetValue<bool?>() == true)
            {
                _main.ShowToast("تم حذف الموظف", true);
                await LoadEmployeesAsync();
            }
            else _main.ShowToast(data?["message"]?.ToString() ?? "تعذّر الحذف", false);
        }

        /// <summary>
        /// Copies the full key from the row, not MaskedKey.
        /// </summary>
        private void CopyKey_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is EmployeeRowVM vm)
                CopyToClipboard(vm.Key, "تم نسخ المفتاح ✓");
        }

        /// <summary>
        /// _branchesLoaded is set only after a successful fetch, so a failure is retried the next
        /// time the editor opens. While it is false, Save_Click leaves "outlets" out of the
        /// payload.
        /// </summary>
        private async Task EnsureBranchesAsync()
        {
            // تحميل فروع المتجر مرة واحدة لما يفتح محرّر الموظف، لاستخدامها
            // كقائمة فروع مسموح بيها للموظف.
            if (_branchesLoaded)
            {
                BranchHint.Visibility = _branches.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                return;
            }
            BranchHint.Text = "جارٍ تحميل الفروع…";
            BranchHint.Visibility = Visibility.Visible;
            try
            {
                var branches = await ServiceHost.Api.ListBranchesAsync();
                _branches.Clear();
                foreach (var b in branches)
                {
                    // For example, an unnamed default branch becomes the default-branch label, an
                    // unnamed branch with Id 7 becomes "فرع #7", and a named default branch gets
                    // the default marker appended unless its name already contains it.
                    var name = string.IsNullOrWhiteSpace(b.Name)
                        ? (b.IsDefault ? "الفرع الافتراضي" : $"فرع #{b.Id}")
                        : b.Name;
                    if (b.IsDefault && !name.Contains("افتراضي")) name += "  (افتراضي)";
                    _branches.Add(new BranchPickVM { Id = b.Id.ToString(), Name = name });
                }
                _branchesLoaded = true;
                BranchHint.Visibility = _branches.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                if (_branches.Count == 0) BranchHint.Text = "لا توجد فروع في المتجر.";
            }
            catch
            {
                BranchHint.Text = "تعذّر تحميل الفروع.";
                BranchHint.Visibility = Visibility.Visible;
            }
        }

        // نطاق الدردشة وفلتر الطلبات بيظهروا بس لو الموديول الأم ليه
        // صلاحية (مش "لا صلاحية") في المصفوفة.
        private void UpdateOptionalSections()
        {
            // A module missing from the matrix counts as 0, which hides its section.
            int Lvl(string key) => _matrix.FirstOrDefault(m => m.Key == key)?.Level ?? 0;
            ChatScopeSection.Visibility = Lvl("chat") >= 1 ? Visibility.Visible : Visibility.Collapsed;
            OrderFilterSection.Visibility = Lvl("orders") >= 1 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The button's Tag selects the preset and its Content becomes the role text. Each level is
        /// clamped to what the module offers. A module that AppModule.Find does not return keeps
        /// the raw preset level.
        /// </summary>
        private void Preset_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not string preset) return;
            foreach (ModulePermVM m in _matrix)
            {
                var def = AppModule.Find(m.Key);
                var lvl = PresetLevel(preset, m.Key);
                m.Level = def == null ? lvl : ClampToModule(def, lvl);
            }

            // الدور بيتملي باسم القالب لو فاضي أو لو هو اسم قالب تاني
            // (عشان ميمسحش دور مكتوب يدويًا).
            var rolePreset = (btn.Content?.ToString() ?? "").Trim();
            var roleNow = RoleBox.Text.Trim();
            // The role is overwritten only when it is empty or exactly one of the preset names, so
            // typing "محاسب" and then choosing the cashier preset replaces it, while a custom role
            // is kept.
            if (rolePreset.Length > 0 && (roleNow.Length == 0 || IsPresetLabel(roleNow)))
            {
                RoleBox.Text = rolePreset;
            }
        }

        /// <summary>
        /// Must match the preset button captions exactly, or switching presets will stop replacing
        /// the role.
        /// </summary>
        private static bool IsPresetLabel(string s) => s == "مدير عام" || s == "محاسب" || s == "كاشير"
            || s == "خدمة عملاء" || s == "عرض فقط";

        /// <summary>
        /// Removes options above level 1 for reviews when the store profile does not support
        /// writing feedback. Every other module gets its full option list.
        /// </summary>
        private static AppModule.PermOption[] OptionsFor(AppModule.ModuleDef m)
        {
            // لو المتجر مش بيدعم الرد على التقييمات، موديول التقييمات يقف
            // عند العرض بس.
            if (m.Key == "reviews" && !ServiceHost.Profile.FeedbackWriteSupported)
            {
                return m.Options.Where(o => (int)o.Level <= 1).ToArray();
            }
            return m.Options;
        }

        private static int ClampToModule(AppModule.ModuleDef m, int level)
            => ClampToOptions(OptionsFor(m), level);

        /// <summary>
        /// A supported level is kept. Otherwise the highest option not above the request is used,
        /// or the lowest option when none is below it. For example, options {0,1} with a request of
        /// 3 give 1, and options {2,3} with a request of 1 give 2.
        /// </summary>
        private static int ClampToOptions(AppModule.PermOption[] options, int level)
        {
            var levels = options.Select(o => (int)o.Level).ToArray();
            if (levels.Contains(level)) return level;
            // أعلى مستوى متاح (بس مش أعلى من اللي المالك اختاره) عشان ميكسبش
            // فجأة صلاحية أعلى.
            var allowed = levels.Where(l => l <= level).ToArray();
            return allowed.Length == 0 ? levels.Min() : allowed.Max();
        }

        /// <summary>
        /// Maps a preset tag and a module key to a level from 0 to 3. For example, "cashier" gives
        /// pos 3, returns 2, and products, orders and dashboard 1, with every other module at 0. An
        /// unknown preset gives 0 everywhere.
        /// </summary>
        private static int PresetLevel(string preset, string module) => preset switch
        {
            "admin" => 3, // مدير عام = كامل على كل حاجة
            "accountant" => (module == "reports" || module == "orders" || module == "dashboard") ? 1 : 0,
            "cashier" => module switch
            {
                "pos" => 3, "returns" => 2, "products" => 1, "orders" => 1, "dashboard" => 1, _ => 0
            },
            "support" => module switch
            {
                "chat" => 3, "orders" => 1, "products" => 1, _ => 0
            },
            "viewer" => (module == "employees" || module == "settings") ? 0 : 1,
            _ => 0,
        };

        /// <summary>
        /// New employees start with no access to any module.
        /// </summary>
        private static int DefaultLevel(string module) => 0;

        /// <summary>
        /// The inverse of EmployeeRowVM.LevelOf. Any value outside 1 to 3 is sent as "none".
        /// </summary>
        private static string LevelToString(int level) => level switch
        {
            1 => "view", 2 => "edit", 3 => "full", _ => "none"
        };

        /// <summary>
        /// Requires a name, collects the profile, payments and permissions, asks for confirmation
        /// when every level is 0, then creates or updates. A create shows the key panel and
        /// refreshes quietly. An update returns to the reloaded list.
        /// </summary>
        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            var name = NameBox.Text.Trim();
            if (string.IsNullOrEmpty(name)) { EditorError.Text = "اكتب اسم الموظف."; return; }
            var profile = new JsonObject
            {
                ["fullName"] = name,
                ["email"] = EmailBox.Text.Trim(),
                ["phone"] = PhoneBox.Text.Trim(),
                ["chatScope"] = ChatAssignedOpt.IsChecked == true ? "assigned" : "all",
            };
            var pays = new JsonArray();
            foreach (PaymentPickVM pp in _payments)
            {
                if (pp.IsChecked) pays.Add(pp.Key);
            }
            profile["orderPayments"] = pays;

            // لو كل الأقسام على "لا صلاحية"، مفتاح الموظف هيشتغل بس مش
            // هيقدر يوصل لأي حاجة، فبنأكّد مع المالك الأول.
            if (_matrix.All(m => m.Level == 0) && MessageDialog.Show("مافيش ولا قسم مفتوح للموظف ده، مفتاحه هيشتغل بس مش هيقدر يوصل لأي حاجة.\n\nتحفظ كده؟",
                "موظف بلا صلاحيات", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // Every matrix module is sent, including those at "none", so the server receives a
            // complete permission map.
            var permissions = new JsonObject();
            foreach (var m in _matrix) permissions[m.Key] = LevelToString(m.Level);

            var payload = new JsonObject
            {
                ["profile"] = profile,
                ["role"] = RoleBox.Text.Trim(),
                ["permissions"] = permissions,
            };
            // Outlets are sent only when the branch list was actually loaded. Otherwise the key is
            // omitted rather than sent as an empty list.
            if (_branchesLoaded)
            {
                var outlets = new JsonArray();
                foreach (var b in _branches)
                {
                    if (b.IsChecked) outlets.Add(new JsonObject { ["branchId"] = b.Id, ["branchName"] = b.Name });
                }
                payload["outlets"] = outlets;
            }
            if (_editId != null) payload["maxDevices"] = _empCap;

            // The finally block re-enables the button on every exit from the try, including the
            // early returns.
            SaveBtn.IsEnabled = false;
            EditorError.Text = "";
            try
            {
                var (ok, data) = _editId == null
                    ? await ServiceHost.License.CreateEmployeeAsync(StoreId, payload)
                    : await ServiceHost.License.UpdateEmployeeAsync(StoreId, _editId, payload);
                if (!ok) { EditorError.Text = "تعذّر الاتصال بالخادم."; return; }
                if (data == null || data["ok"]?.GetValue<bool?>() != true) { EditorError.Text = data?["message"]?.ToString() ?? "تعذّر الحفظ."; return; }
                // Name, role and email are read before ResetEditorForm clears the boxes, and
                // ShowCreated runs first so the created panel is the one left visible.
                if (_editId == null)
                {
                    var key = data["employee"] is JsonObject emp ? (emp["key"]?.ToString() ?? "") : "";
                    _createdEmail = EmailBox.Text.Trim();
                    _createdName = name;
                    ShowCreated(key, name, RoleBox.Text.Trim(), _createdEmail);
                    ResetEditorForm();
                    _main.ShowToast("تم إنشاء الموظف ✓", true);
                    // The background variant refreshes the count without leaving the created-key
                    // panel.
                    await LoadEmployeesInBackgroundAsync();
                }
                else
                {
                    _main.ShowToast("تم حفظ التعديلات ✓", true);
                    await LoadEmployeesAsync();
                }
            }
            catch (Exception ex)
            {
                // In create mode the message warns that the result is uncertain, and the list is
                // refreshed quietly so the owner can check before saving again.
                MelveRo.Core.Services.Logger.LogException("EmployeeSave", ex);
                EditorError.Text = _editId == null
                    ? $"حالة الإنشاء غير مؤكّدة: {ex.Message}، راجع القائمة قبل إعادة الحفظ."
                    : "تعذّر الحفظ: " + ex.Message;
                if (_editId == null) await LoadEmployeesInBackgroundAsync();
            }
            finally { SaveBtn.IsEnabled = true; }
        }

        /// <summary>
        /// Wraps one employee JSON object. Every property reads the node again on access, with
        /// defaults for missing fields, and raises no change notifications.
        /// </summary>
        public sealed class EmployeeRowVM
        {
            private readonly JsonObject _o;

            public EmployeeRowVM(JsonObject o)
            {
                _o = o;
            }

            public string Id => _o["id"]?.ToString() ?? "";
            public string Key => _o["key"]?.ToString() ?? "";
            /// <summary>
            /// A missing or blank name shows as the generic employee label.
            /// </summary>
            public string Name => !string.IsNullOrWhiteSpace(_o["name"]?.ToString()) ? _o["name"]!.ToString() : "موظف";
            public string Role => _o["role"]?.ToString() ?? "";
            public string Email => _o["email"]?.ToString() ?? "";
            public string Phone => _o["phone"]?.ToString() ?? "";
            public string Status => _o["status"]?.ToString() ?? "";
            public bool IsBlocked => Status == "blocked";
            /// <summary>
            /// First character of the trimmed name, used as an avatar letter, or a question mark
            /// when the name is blank.
            /// </summary>
            public string Initial => Name.Trim().Length > 0 ? Name.Trim().Substring(0, 1) : "؟";
            public string RoleText => !string.IsNullOrWhiteSpace(Role) ? Role : "موظف";

            public string Contact
            {
                get
                {
                    var parts = new List<string>();
                    if (!string.IsNullOrWhiteSpace(Phone)) parts.Add(Phone);
                    if (!string.IsNullOrWhiteSpace(Email)) parts.Add(Email);
                    return parts.Count > 0 ? string.Join("  ·  ", parts) : "—";
                }
            }

            /// <summary>
            /// Keys shorter than 9 characters show unmasked. For example, a 20-character key shows
            /// its first 9 characters, an ellipsis and its last 4.
            /// </summary>
            public string MaskedKey => Key.Length < 9 ? Key : Key.Substring(0, 9) + "…" + Key.Substring(Key.Length - 4);

            /// <summary>
            /// Any status other than blocked or active, including an empty one, reads as not
            /// activated.
            /// </summary>
            public string StatusText => Status switch
            {
                "blocked" => "موقوف",
                "active" => "نشط",
                _ => "لم يُفعّل",
            };

            /// <summary>
            /// A new brush is built on every read, with the color chosen by the same status cases
            /// as StatusText.
            /// </summary>
            public Brush StatusBg => new SolidColorBrush(Status switch
            {
                "blocked" => Color.FromRgb(248, 113, 113),
                "active" => Color.FromRgb(52, 168, 83),
                _ => Color.FromRgb(143, 184, 179),
            });

            public string BlockLabel => IsBlocked ? "تفعيل" : "إيقاف";

            /// <summary>
            /// Reads the module's stored permission string. A missing permissions object, module or
            /// unknown string gives 0.
            /// </summary>
            public int LevelOf(string module) => (_o["permissions"] as JsonObject)?[module]?.ToString() switch
            {
                "view" => 1,
                "edit" => 2,
                "full" => 3,
                _ => 0,
            };

            public HashSet<string> OutletBranchIds()
            {
                var ids = new HashSet<string>();
                if (_o["outlets"] is JsonArray outlets)
                {
                    foreach (var node in outlets)
                    {
                        if (node is not JsonObject outlet) continue;
                        var id = outlet["branchId"]?.ToString();
                        if (!string.IsNullOrEmpty(id)) ids.Add(id);
                    }
                }
                return ids;
            }

            /// <summary>
            /// Defaults of 1 device and a maximum of 5 apply when the server omits these fields.
            /// </summary>
            public int MaxDevices => _o["maxDevices"]?.GetValue<int>() ?? 1;
            public int SelfMax => _o["selfMax"]?.GetValue<int>() ?? 5;
            /// <summary>
            /// Anything other than "assigned" is normalised to "all".
            /// </summary>
            public string ChatScope => _o["chatScope"]?.ToString() == "assigned" ? "assigned" : "all";

            /// <summary>
            /// Collects the non-empty string forms of the stored payment keys, in server order.
            /// </summary>
            public List<string> OrderPayments
            {
                get
                {
                    var list = new List<string>();
                    if (_o["orderPayments"] is JsonArray arr)
                    {
                        foreach (var node in arr)
                        {
                            var key = node?.ToString();
                            if (!string.IsNullOrEmpty(key)) list.Add(key);
                        }
                    }
                    return list;
                }
            }

            /// <summary>
            /// Returns an empty array when the field is missing, so callers can enumerate it
            /// without a null check.
            /// </summary>
            public JsonArray Devices => _o["devices"] as JsonArray ?? new JsonArray();
            public int DeviceCount => Devices.Count;
        }

        /// <summary>
        /// ToString returns Display, so a control that renders the object as plain text shows that
        /// string.
        /// </summary>
        public sealed class CustomerResultVM
        {
            public string Id { get; set; } = "";
            public string Name { get; set; } = "";
            public string Display { get; set; } = "";
            public override string ToString() => Display;
        }

        /// <summary>
        /// Raises PropertyChanged only when the level actually changes. OpenEditor relies on this
        /// to update the optional sections.
        /// </summary>
        public sealed class ModulePermVM : INotifyPropertyChanged
        {
            private int _level;
            public int Level
            {
                get => _level;
                set
                {
                    if (_level == value) return;
                    _level = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Level)));
                }
            }
            public event PropertyChangedEventHandler? PropertyChanged;
            public string Key { get; set; } = "";
            public string Label { get; set; } = "";
            public AppModule.PermOption[] Options { get; set; } = Array.Empty<AppModule.PermOption>();
        }

        /// <summary>
        /// Plain properties with no change notification, so values set in code show only when the
        /// item is rebound.
        /// </summary>
        public sealed class PaymentPickVM
        {
            public bool IsChecked { get; set; }
            public string Key { get; set; } = "";
            public string Label { get; set; } = "";
        }

        /// <summary>
        /// Notifies on change so that setting IsChecked from OpenEditor after branches load updates
        /// the checkboxes already shown.
        /// </summary>
        public sealed class BranchPickVM : INotifyPropertyChanged
        {
            private bool _isChecked;
            public bool IsChecked
            {
                get => _isChecked;
                set
                {
                    if (_isChecked == value) return;
                    _isChecked = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
                }
            }
            public event PropertyChangedEventHandler? PropertyChanged;
            public string Id { get; set; } = "";
            public string Name { get; set; } = "";
        }
    }
}
