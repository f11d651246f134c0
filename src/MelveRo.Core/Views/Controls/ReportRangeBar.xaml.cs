/*
 * Lets the user choose a report period and print or export the report. All report data lives in
 * the shared ServiceHost.Reports object, so every report page sees the same range, day label and
 * loading state. The preset buttons, the custom range and refresh all go through the private
 * LoadAsync, which updates the label and raises RangeLoaded on success. Print and Excel call the
 * page's BuildDoc, but only once data has loaded. A days label of 0 means a custom range.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelveRo.Core.Services.Reports;

namespace MelveRo.Core.Views.Controls;

/// <summary>
/// شريط نطاق التقرير: أزرار المدة + نطاق مخصص + طباعة/Excel.
/// تضعه كل صفحة تقرير في الأعلى، وتزوّده بـ BuildDoc.
/// </summary>
public partial class ReportRangeBar : UserControl
{
    public ReportRangeBar()
    {
        InitializeComponent();
        // لا نجلب فور Initialized — تعليق XAML إقلاع. اللود مرن: عند ظهور الشريط.
        Loaded += (_, _) =>
        {
            var data = ServiceHost.Reports;
            UpdateButtons(data.DaysLabel);
            if (data.IsLoaded)
                ShowRange(data.From, data.To);
        };
    }

    public string Title { set => TitleText.Text = value; }

    /// <summary>يُنادى بعد اكتمال تحميل نطاق التقرير فتحدّث الصفحة نفسها.</summary>
    public event Action? RangeLoaded;

    /// <summary>تزوّده الصفحة: تبني مستند الطباعة من بيانات التحميل الحالية.</summary>
    public Func<ReportDoc?>? BuildDoc { get; set; }

    private ReportDoc? CurrentDoc()
    {
        // If the page gave no BuildDoc, print and export quietly do nothing. If data is not loaded
        // yet, the user gets a warning instead.
        if (BuildDoc == null)
            return null;
        if (!ServiceHost.Reports.IsLoaded)
        {
            MessageDialog.Show("لا توجد بيانات بعد. اختر فترة وانتظر التحميل.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }
        return BuildDoc();
    }

    private static string StoreName()
    {
        var name = ServiceHost.Session.StoreName;
        return string.IsNullOrWhiteSpace(name) ? "متجري" : name;
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        var doc = CurrentDoc();
        if (doc == null)
            return;
        try { ReportExport.Preview(doc, StoreName()); }
        catch (Exception ex) { MessageDialog.Show($"تعذّرت الطباعة:\n{ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void Excel_Click(object sender, RoutedEventArgs e)
    {
        var doc = CurrentDoc();
        if (doc == null)
            return;

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "تصدير التقرير",
            Filter = "Excel (*.xlsx)|*.xlsx",
            FileName = doc.FileName + ".xlsx"
        };
        if (dlg.ShowDialog() != true)
            return;

        try
        {
            ReportExport.ToExcel(doc, dlg.FileName, StoreName());
            var open = MessageDialog.Show("تم التصدير. تفتح الملف؟", "تم", MessageBoxButton.YesNo, MessageBoxImage.Information);
            // UseShellExecute opens the saved .xlsx in whatever app is associated with it.
            if (open == MessageBoxResult.Yes)
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dlg.FileName)
                {
                    UseShellExecute = true
                });
        }
        catch (Exception ex)
        {
            MessageDialog.Show($"تعذّر التصدير:\n{ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// يحمّل نطاق تقرير "الشهر" (30 يومًا) إن لم يُحمَّل بعد، ويعلم الصفحة عند الانتهاء
    /// (ولو فيه تحميل شغّال، عند انتهائه).
    /// كل صفحة تقرير تناديها عند فتحها ضمن الكاش — الشريط نفسه لا يغير نطاقه مع التنقل.
    /// </summary>
    public async System.Threading.Tasks.Task EnsureLoadedAsync()
    {
        var data = ServiceHost.Reports;
        // The handler removes itself when it runs, so RangeLoaded fires just once, on the next
        // Changed. This method returns without waiting for that.
        if (data.IsLoading)
        {
            // تحميل شغّال من صفحة تانية: الصفحة تتبلّغ لما يخلص، مش قبله.
            void OnLoaded() { data.Changed -= OnLoaded; RangeLoaded?.Invoke(); }
            data.Changed += OnLoaded;
            return;
        }
        if (data.IsLoaded)
        {
            RangeLoaded?.Invoke();
            return;
        }
        // With nothing loaded, it loads the last 30 days with label 30, so the 30-day button is
        // highlighted.
        await LoadAsync(DateTime.Now.AddDays(-30), DateTime.Now, 30);
    }

    private async void Range_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the day count; for example, "7" loads from 7 days ago until now.
        // A count of 1 starts at midnight today, not 24 hours back. A Tag that is missing or not a
        // number is ignored.
        if (sender is not Button { Tag: string s } || !int.TryParse(s, out var days))
            return;
        CustomPanel.Visibility = Visibility.Collapsed;
        var from = days == 1 ? DateTime.Today : DateTime.Now.AddDays(-days);
        await LoadAsync(from, DateTime.Now, days);
    }

    private void CustomToggle_Click(object sender, RoutedEventArgs e)
    {
        CustomPanel.Visibility = CustomPanel.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;
        // ??= keeps dates already picked when the panel is toggled again.
        FromPicker.SelectedDate ??= DateTime.Today.AddDays(-30);
        ToPicker.SelectedDate ??= DateTime.Today;
    }

    private async void ApplyCustom_Click(object sender, RoutedEventArgs e)
    {
        if (FromPicker.SelectedDate is not { } from || ToPicker.SelectedDate is not { } to || from > to)
        {
            MessageDialog.Show("اختر تاريخ بداية ونهاية صحيحين.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var fromUtc = from;
        // Moves To to 23:59:59 of the chosen day so that whole day is included. Label 0 highlights
        // the custom button.
        var toUtc = to.Date.AddDays(1).AddSeconds(-1);
        await LoadAsync(fromUtc, toUtc, 0);
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        var data = ServiceHost.Reports;
        // Refresh reloads the same range and label. If nothing is loaded yet, it falls back to the
        // default load.
        if (data.IsLoaded)
            await LoadAsync(data.From, data.To, data.DaysLabel);
        else
            await EnsureLoadedAsync();
    }

    private async System.Threading.Tasks.Task LoadAsync(DateTime from, DateTime to, int daysLabel)
    {
        // When not connected, only the label changes. Buttons and data stay as they were.
        if (!ServiceHost.Session.IsConnected)
        {
            RangeLabel.Text = "المتجر غير مربوط. اربط المتجر أولًا.";
            return;
        }

        // The requested range is shown with a loading suffix before the await, so the user sees it
        // while the load runs.
        UpdateButtons(daysLabel);
        ShowRange(from, to);
        RangeLabel.Text += "  ·  جارٍ التحميل…";
        try
        {
            await ServiceHost.Reports.LoadAsync(from, to, daysLabel);
            // Reads From/To again from the store, because the loaded range can differ from the one
            // requested. IsRangeTrimmed then adds the plan-limit notice.
            ShowRange(ServiceHost.Reports.From, ServiceHost.Reports.To);
            if (ServiceHost.Reports.IsRangeTrimmed)
                RangeLabel.Text += $"  ·  ⚠️ النسخة التجريبية تعرض آخر {ServiceHost.Plan.Limit("reportDays")} أيام فقط";
            RangeLoaded?.Invoke();
        }
        catch (Exception ex)
        {
            // On failure the label shows the error and RangeLoaded is not raised, so the page
            // keeps its previous content.
            RangeLabel.Text = "تعذّر تحميل التقرير: " + ex.Message;
        }
    }

    private void ShowRange(DateTime from, DateTime to)
    {
        RangeLabel.Text = $"من {from:yyyy-MM-dd} حتى {to:yyyy-MM-dd}";
    }

    /// <summary>
    /// Only the button whose count matches gets the primary style. A value such as 14 leaves every
    /// button in the ghost style.
    /// </summary>
    private void UpdateButtons(int days)
    {
        var primary = (Style)FindResource("PrimaryButton");
        var ghost = (Style)FindResource("GhostButton");
        BtnR1.Style = days == 1 ? primary : ghost;
        BtnR7.Style = days == 7 ? primary : ghost;
        BtnR30.Style = days == 30 ? primary : ghost;
        BtnR90.Style = days == 90 ? primary : ghost;
        BtnCustom.Style = days == 0 ? primary : ghost;
    }
}
