/*
 * Loads the point-of-sale cashier settings into this page and writes them back when the user
 * saves. The constructor starts loading without awaiting it. When the session is connected,
 * loading makes sure POS setup is done, fills the branch list, and restores the walk-in buyer,
 * checkboxes and printers. It then loads customers and shows the unfiltered list. A walk-in buyer
 * picked from the list is held in two pending fields and reaches the POS settings only when Save
 * runs, and Save needs full permission on "settings". The drawer section lists installed printers
 * and can send a test open command.
 */
using System.Windows;
using System.Windows.Controls;
using MelveRo.Core.Models;
using MelveRo.Core.Services;
using MelveRo.Core.Services.Auth;
using MelveRo.Core.Services.Pos;

namespace MelveRo.Core.Views;

// إعدادات الكاشير: اختيار عميل/عملاء "مشترين عابرين" للبيع الفوري + الفرع + الطابعة.
public partial class CashierSettingsPage : Page
{
    private readonly MainWindow _main;
    /// <summary>
    /// Zero means no walk-in buyer is staged; a pick stays here until Save.
    /// </summary>
    private long _pendingWalkinId;
    private string _pendingWalkinName = "";

    public CashierSettingsPage(MainWindow main)
    {
        InitializeComponent();
        _main = main;
        // The task is discarded, so load errors are handled inside the load method itself.
        _ = LoadCashierSettingsAsync();
    }

    private async Task LoadCashierSettingsAsync()
    {
        // When disconnected, nothing is loaded and the controls keep their XAML defaults.
        if (!ServiceHost.Session.IsConnected) return;
        // Any failure below, including setup or branch errors, shows the same customer-load
        // failure text.
        try
        {
            var pos = ServiceHost.Pos;
            await pos.EnsureSetupAsync();
            await LoadBranchesAsync();
            _pendingWalkinId = pos.Settings.WalkinCustomerId;
            _pendingWalkinName = pos.Settings.WalkinCustomerName;
            UpdateWalkinCurrentLabel();
            MarkCompletedCheck.IsChecked = pos.Settings.MarkCompleted;
            AutoPrintCheck.IsChecked = pos.Settings.AutoPrintReceipt;
            OpenDrawerCheck.IsChecked = pos.Settings.OpenDrawer;
            // This is async void and not awaited, so printers fill in later and its errors are not
            // caught by this try.
            LoadPrinters();
            await pos.LoadCustomersAsync();
            // An empty query lists the first customers, up to the 60 cap in FilterWalkin.
            FilterWalkin("");
        }
        catch { CashierStatus.Text = "تعذّر تحميل العملاء"; }
    }

    private async Task LoadBranchesAsync()
    {
        var pos = ServiceHost.Pos;
        // A branch with a blank name is labelled as the default branch if flagged, otherwise as
        // "#" plus its id.
        var branches = (await ServiceHost.Api.ListBranchesAsync())
            .Select(b => new BranchChoice(b.Id,
                string.IsNullOrWhiteSpace(b.Name) ? (b.IsDefault ? "الفرع الافتراضي" : $"فرع #{b.Id}") : b.Name))
            .ToList();
        BranchCombo.ItemsSource = branches;
        // Picks the saved branch, otherwise the first one, or null when the list is empty.
        BranchCombo.SelectedItem = branches.FirstOrDefault(b => b.Id == pos.Settings.BranchId)
                                   ?? branches.FirstOrDefault();
    }

    private async void RefreshBranches_Click(object sender, RoutedEventArgs e)
    {
        RefreshBranchesBtn.IsEnabled = false;
        try
        {
            // Counts before and after the reload; only a larger count is reported as added
            // branches, and any other result gets the generic text.
            var before = (BranchCombo.ItemsSource as IEnumerable<BranchChoice>)?.Count() ?? 0;
            await LoadBranchesAsync();
            var after = (BranchCombo.ItemsSource as IEnumerable<BranchChoice>)?.Count() ?? 0;
            _main.ShowToast(after > before
                ? $"تم، أضيف {after - before} فرع"
                : "تم تحديث الفروع", true);
        }
        catch (Exception ex) { _main.ShowToast("تعذّر التحديث: " + ex.Message, false); }
        finally { RefreshBranchesBtn.IsEnabled = true; }
    }

    private void AddBranch_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo("https://s.salla.sa/branches") { UseShellExecute = true });
        }
        catch (Exception ex) { _main.ShowToast("تعذّر فتح لوحة " + AppText.Platform + ": " + ex.Message, false); }
    }

    /// <summary>
    /// ToString supplies the text the combo box shows.
    /// </summary>
    private sealed record BranchChoice(EntityId Id, string Display)
    {
        public override string ToString() => Display;
    }

    private void UpdateWalkinCurrentLabel()
    {
        // For example, id 42 with a blank name shows "#42".
        WalkinCurrentName.Text = _pendingWalkinId == 0
            ? "لم يُحدَّد"
            : (string.IsNullOrWhiteSpace(_pendingWalkinName) ? $"#{_pendingWalkinId}" : _pendingWalkinName);
    }

    private void FilterWalkin(string query)
    {
        var pos = ServiceHost.Pos;
        var q = (query ?? "").Trim();
        // At most 60 matches are returned.
        var results = pos.FilterCustomers(q, 60);
        // The handler is detached while the source is swapped, so selection changes caused by the
        // swap do not reach WalkinResults_Changed.
        WalkinResults.SelectionChanged -= WalkinResults_Changed;
        WalkinResults.ItemsSource = results;
        WalkinResults.SelectionChanged += WalkinResults_Changed;
        WalkinResultsBorder.Visibility = results.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        WalkinCountInfo.Text = pos.Customers.Count == 0
            ? "لا يوجد عملاء في المتجر"
            : q.Length > 0
                ? (results.Count > 0 ? $"{results.Count} نتيجة" : "لا يوجد عميل مطابق")
                : $"إجمالي {pos.Customers.Count} عميل" + (pos.CustomersCapped ? " (أول دفعة، ابحث للتضييق)" : "");
    }

    private void WalkinFilter_TextChanged(object sender, TextChangedEventArgs e)
    {
        WalkinSearchPlaceholder.Visibility =
            string.IsNullOrEmpty(WalkinSearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        FilterWalkin(WalkinSearchBox.Text);
    }

    private void WalkinResults_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (WalkinResults.SelectedItem is CustomerBrief c)
        {
            _pendingWalkinId = c.Id;
            _pendingWalkinName = c.Name;
            UpdateWalkinCurrentLabel();
        }
    }

    private void SaveCashier_Click(object sender, RoutedEventArgs e)
    {
        if (ServiceHost.Employee.DenyAndWarn("settings", PermLevel.Full)) return;
        var pos = ServiceHost.Pos;
        // A staged id of zero leaves the stored walk-in buyer unchanged.
        if (_pendingWalkinId != 0) pos.SetWalkinCustomer(_pendingWalkinId, _pendingWalkinName);
        if (BranchCombo.SelectedItem is BranchChoice b) pos.Settings.BranchId = b.Id;
        pos.Settings.MarkCompleted = MarkCompletedCheck.IsChecked == true;
        pos.Settings.AutoPrintReceipt = AutoPrintCheck.IsChecked == true;
        pos.Settings.OpenDrawer = OpenDrawerCheck.IsChecked == true;
        // No selected printer is saved as an empty string.
        pos.Settings.DrawerPrinter = DrawerPrinterCombo.SelectedItem as string ?? "";
        pos.SaveSettings();
        CashierStatus.Text = "✅ تم حفظ إعدادات الكاشير";
    }

    // ---- درج النقود: اختيار الطابعة + اختبار الفتح ----
    private async void LoadPrinters()
    {
        // Printers are listed on a pool thread so the UI thread is not blocked.
        var printers = await Task.Run(RawPrinter.InstalledPrinters);
        DrawerPrinterCombo.ItemsSource = printers;
        var saved = ServiceHost.Pos.Settings.DrawerPrinter;
        // The saved name must match exactly; otherwise the first printer is chosen, or null if
        // there are none.
        DrawerPrinterCombo.SelectedItem = printers.FirstOrDefault(p => p == saved) ?? printers.FirstOrDefault();
    }

    private void ReloadPrinters_Click(object sender, RoutedEventArgs e) => LoadPrinters();

    private void TestDrawer_Click(object sender, RoutedEventArgs e)
    {
        var p = DrawerPrinterCombo.SelectedItem as string;
        if (string.IsNullOrWhiteSpace(p)) { CashierStatus.Text = "اختر طابعة الدرج أولًا"; return; }
        // The printer comes from the combo even if unsaved, while the pin comes from the saved
        // settings.
        try { RawPrinter.OpenDrawer(p, ServiceHost.Pos.Settings.DrawerPin); CashierStatus.Text = "✅ أُرسِل أمر فتح الدرج"; }
        catch (Exception ex) { CashierStatus.Text = "❌ " + ex.Message; }
    }
}
