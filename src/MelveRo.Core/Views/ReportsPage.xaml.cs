/*
 * Builds a store sales report for a chosen date range and shows it as KPI figures, a daily revenue
 * line chart, a status donut and ranked lists. A range button or the custom panel calls
 * LoadRangeAsync, which asks ServiceHost.Reports for the rows of the range and of the period
 * before it. It groups those rows in memory into the private lists and fields, sets every text and
 * list, then fetches the branch and employee lists from the license service. Those stored lists
 * feed the two Canvas drawings and Export_Click, which needs a finished load with at least one
 * order.
 */
using System.Diagnostics;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelveRo.Core.Views;

/// <summary>
/// REPORTS - the store's sales report for a picked range: order, revenue, average and unit
/// KPIs, the daily trend, orders by status, top products and the sales dimensions. Every KPI is
/// compared with the equal period right before the picked one, and the report can be exported
/// to Excel.
/// </summary>
public partial class ReportsPage : Page
{
    /// <summary>
    /// Kept only to show toast messages through the owning window.
    /// </summary>
    private readonly MainWindow _main;
    /// <summary>
    /// Set for the whole of a load; while it is set, further load requests return at once, so fast
    /// clicks cannot start overlapping loads.
    /// </summary>
    private bool _busy;

    public ReportsPage(MainWindow main)
    {
        InitializeComponent();
        _main = main;
        // Loaded can fire again when the page is shown again, and each time it reloads the last 30
        // days.
        Loaded += async (_, _) => await LoadAsync(30);
    }

    /// <summary>
    /// Range length in days for the quick buttons, or 0 for a custom range; Export_Click uses it to
    /// pick the file name and sheet title.
    /// </summary>
    private int _days = 30;
    /// <summary>
    /// Snapshot of the last finished load; the export and both drawings read these fields rather
    /// than the report service.
    /// </summary>
    private int _orders;
    private double _revenue;
    private string _currency = "";

    private List<StatusAgg> _byStatus = new();
    private List<TopAgg> _top = new();
    private List<DimRow> _payment = new();
    private List<DimRow> _cities = new();
    private List<DimRow> _customers = new();
    private List<DimRow> _branchSales = new();
    private List<DimRow> _empSales = new();
    /// <summary>
    /// One point per calendar day, zero-filled, read again by DrawSalesChart on every canvas
    /// resize.
    /// </summary>
    private List<(DateTime Day, double Rev)> _daily = new();

    /// <summary>Status colours: the theme's accent first, then a fixed set of distinct colours
    /// (without a duplicate of the accent).</summary>
    private static string[] Palette
    {
        // Rebuilt on each read, so a theme change shows on the next load; the list holds at most
        // 10 colours, 9 when the accent equals one of the fixed ones.
        get
        {
            string[] basePalette = { "#FBBF24", "#60A5FA", "#F87171", "#A78BFA", "#34D399", "#F472B6", "#FB923C", "#22D3EE", "#94A3B8" };
            var accent = "#5A6B7C";
            foreach (var entry in ServiceHost.Profile.ThemePalette)
            {
                if (entry.Key == "AccentBrush")
                {
                    accent = entry.LightHex;
                    break;
                }
            }
            var colors = new List<string> { accent };
            foreach (var c in basePalette)
            {
                if (!string.Equals(c, accent, StringComparison.OrdinalIgnoreCase))
                    colors.Add(c);
            }
            return colors.ToArray();
        }
    }

    // ---- range selection ----
    private async void Range_Click(object sender, RoutedEventArgs e)
    {
        // Each quick button carries its day count in Tag; a Tag that is not an integer does
        // nothing.
        if (sender is FrameworkElement fe && int.TryParse(fe.Tag?.ToString(), out var d))
        {
            CustomPanel.Visibility = Visibility.Collapsed;
            await LoadAsync(d);
        }
    }

    /// <summary>Toggles the custom range panel open/closed; opening it seeds both pickers with a
    /// sensible range (the last 30 days) so the common case is a single click on "Apply".</summary>
    private void CustomToggle_Click(object sender, RoutedEventArgs e)
    {
        // Existing picker dates are kept; ??= seeds only the pickers that are still empty.
        var open = CustomPanel.Visibility != Visibility.Visible;
        CustomPanel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        if (open)
        {
            FromPicker.SelectedDate ??= DateTime.Today.AddDays(-30);
            ToPicker.SelectedDate ??= DateTime.Today;
        }
    }

    /// <summary>
    /// Both dates must be set and the end must not be before the start; otherwise a message box is
    /// shown and nothing loads.
    /// </summary>
    private async void ApplyCustom_Click(object sender, RoutedEventArgs e)
    {
        if (FromPicker.SelectedDate is not DateTime from || ToPicker.SelectedDate is not DateTime to)
        {
            MessageDialog.Show("اختر تاريخ البداية والنهاية.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (to < from)
        {
            MessageDialog.Show("تاريخ النهاية قبل البداية.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Inclusive both ends: from 12:00 AM at the start date, to 11:59:59 PM at the end date.
        await LoadRangeAsync(from.Date, to.Date.AddDays(1).AddSeconds(-1), 0);
    }

    /// <summary>Loads the last <paramref name="days"/> days. Kept for the quick range buttons;
    /// any custom range goes through <see cref="LoadRangeAsync"/> directly.</summary>
    private async Task LoadAsync(int days)
    {
        // For one day the range starts at today's midnight; any other count goes back that many
        // full days from now, so 7 days on a Tuesday afternoon starts last Tuesday at the same
        // hour.
        var to = DateTime.Now;
        var from = days == 1 ? DateTime.Today : DateTime.Now.AddDays(-days);
        await LoadRangeAsync(from, to, days);
    }

    /// <summary>
    /// daysLabel only drives the button highlight and export naming (0 for custom); the actual
    /// range is always from and to.
    /// </summary>
    private async Task LoadRangeAsync(DateTime from, DateTime to, int daysLabel)
    {
        if (_busy) return;
        if (!ServiceHost.Session.IsConnected)
        {
            RangeLabel.Text = "المتجر غير مربوط. اربط المتجر أولًا.";
            return;
        }
        // Everything from here to the finally block must keep _busy set; the finally clears it and
        // the overlay even when the load throws.
        _busy = true;
        _days = daysLabel;
        UpdateRangeButtons(daysLabel);
        SetLoading(true);
        RangeLabel.Text = $"من {from:yyyy-MM-dd} حتى {to:yyyy-MM-dd}";

        try
        {
            // The rows of the range and of the previous period come back from one store
            // report load, already scoped to this store.
            var progress = new Progress<string>(s => BusyText.Text = s);

            // Progress<T> posts to the context it was built on, so status text from the service
            // lands on the UI thread.
            var data = ServiceHost.Reports;
            await data.LoadAsync(from, to, daysLabel, progress);

            if (data.IsTruncated)
                _main.ShowToast("الفترة كبيرة، الأرقام محسوبة على أحدث ١٠ آلاف طلب فقط.", false);
            if (data.IsRangeTrimmed)
                _main.ShowToast("النسخة التجريبية بتغطّي فترة أقصر، الفترة اتقصّت.", false);

            // Copied to lists because the rows are walked many times below.
            var rows = data.Rows.ToList();
            var prevRows = data.PrevRows.ToList();

            _orders = data.Orders;
            _currency = data.Currency;
            _revenue = data.Revenue;
            // Zero orders gives an average of 0, not a division by zero.
            var avgOrder = _orders > 0 ? _revenue / _orders : 0;

            // By status
            var byStatus = rows.GroupBy(r => r.StatusName)
                .Select(g => (Name: string.IsNullOrWhiteSpace(g.Key) ? "—" : g.Key, Count: g.Count(), Sum: g.Sum(x => x.Total)))
                .OrderByDescending(s => s.Count).ToList();
            // Colours go by rank, cycling once the palette runs out: with 10 colours the 11th
            // status reuses the first (the accent).
            _byStatus = byStatus.Select((s, i) => new StatusAgg(s.Name, s.Count, s.Sum, _currency, Palette[i % Palette.Length])).ToList();

            // Top products by qty
            var prodQty = rows.SelectMany(r => r.Items)
                .Where(i => !string.IsNullOrWhiteSpace(i.Name))
                .GroupBy(i => i.Name)
                .Select(g => (Name: g.Key, Qty: g.Sum(x => x.Qty)))
                .OrderByDescending(t => t.Qty).Take(12).ToList();
            // Bars scale against the best seller: with a maximum of 46, a product with 23 units
            // gets 115 and one with 1 unit gets 5, raised to the minimum of 6.
            var maxQty = prodQty.Count > 0 ? prodQty.Max(t => t.Qty) : 0;
            _top = prodQty.Select(t => new TopAgg(t.Name, t.Qty, maxQty > 0 ? Math.Max(6, 230 * t.Qty / maxQty) : 0)).ToList();

            // Daily series (zero-filled)
            var daily = rows.GroupBy(r => r.Date.Date).ToDictionary(g => g.Key, g => g.Sum(x => x.Total));
            _daily = new List<(DateTime, double)>();
            // Every day from the start date through the end date gets a point, even days with no
            // orders, capped at 400 points; a 7-day quick range covers 8 calendar dates, since it
            // starts at the same hour a week ago.
            for (var d = from.Date; d <= to.Date && _daily.Count < 400; d = d.AddDays(1))
                _daily.Add((d, daily.TryGetValue(d, out var v) ? v : 0));

            // KPIs
            KpiOrders.Text = _orders.ToString();
            KpiRevenue.Text = $"{_revenue:0.##} {_currency}";
            KpiAvg.Text = $"{avgOrder:0.##} {_currency}";

            StatusList.ItemsSource = _byStatus;
            TopList.ItemsSource = _top;
            NoTop.Visibility = _top.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            TrendStart.Text = to.Date.ToString("MM/dd");
            TrendEnd.Text = from.Date.ToString("MM/dd");
            // An empty series gives the default tuple with revenue 0, which blanks the peak texts
            // below.
            var peak = _daily.Count > 0 ? _daily.OrderByDescending(d => d.Rev).First() : default;
            TrendPeak.Text = peak.Rev > 0 ? $"أعلى يوم: {peak.Day:MM/dd}، {peak.Rev:0.##} {_currency}" : "";

            // KPIs that need the previous period: each figure gets its delta against the equal
            // period right before the picked one.
            var totalUnits = rows.Sum(r => r.Items.Sum(i => i.Qty));
            // The previous-period figures come from its rows, while the current order count comes
            // from data.Orders.
            var prevRevenue = prevRows.Sum(r => r.Total);
            var prevCount = prevRows.Count;
            var prevAvg = prevCount > 0 ? prevRevenue / prevCount : 0;
            var prevUnits = prevRows.Sum(r => r.Items.Sum(i => i.Qty));
            KpiUnits.Text = totalUnits.ToString("0.##");
            KpiPeak.Text = peak.Rev > 0 ? $"{peak.Rev:0.##} {_currency}" : "—";
            KpiPeakDay.Text = peak.Rev > 0 ? peak.Day.ToString("MM/dd") : "";
            // Each call compares a current figure with its previous-period twin; see SetChange for
            // how zero previous values are shown.
            SetChange(KpiOrdersChange, _orders, prevCount);
            SetChange(KpiRevenueChange, _revenue, prevRevenue);
            SetChange(KpiAvgChange, avgOrder, prevAvg);
            SetChange(KpiUnitsChange, totalUnits, prevUnits);

            // Payment method - the label is the actual store payment-method name when there is one;
            // the generic Arabic name only fills in rows that carry no store label.
            _payment = BuildDim(rows.GroupBy(r =>
                    string.IsNullOrWhiteSpace(r.PaymentLabel) ? PaymentLabel(r.PaymentMethod) : r.PaymentLabel.Trim())
                    .Select(g => (Name: g.Key, Sum: g.Sum(x => x.Total), Cnt: g.Count())),
                _currency, showCount: true);
            // BuildDim keeps the 8 largest groups by revenue, each row showing its order count.
            PaymentList.ItemsSource = _payment;

            // Top cities
            var cities = rows.Where(r => !string.IsNullOrWhiteSpace(r.City))
                .GroupBy(r => r.City.Trim())
                .Select(g => (Name: g.Key, Sum: g.Sum(x => x.Total), Cnt: g.Count())).ToList();
            _cities = BuildDim(cities, _currency, showCount: false);
            CityList.ItemsSource = _cities;
            // Tested on the full city list; it is empty only when no row carries a city.
            NoCity.Visibility = cities.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Top customers  -  the store's customers on those orders, as the report ranks them.
            var customers = data.ByCustomer()
                .Select(x => (Name: x.Name, Sum: x.Value, Cnt: x.Count)).ToList();
            _customers = BuildDim(customers, _currency, showCount: true);
            CustomerList.ItemsSource = _customers;
            NoCustomer.Visibility = customers.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // By branch + by employee (admin-only)  -  cashier POS sales, loaded after the main
            // report as a second, self-contained query.
            await LoadServerSalesAsync(from, to);

            // Both drawings read only the fields just filled above.
            DrawSalesChart();
            DrawStatusDonut();
        }
        catch (Exception ex)
        {
            MessageDialog.Show("تعذّر تحميل التقرير:\n" + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _busy = false;
            SetLoading(false);
        }
    }

    /// <summary>Reads one of the two already-aggregated sales-dimension lists of the POS report
    /// (<c>byBranch</c>/<c>byEmployee</c>). The server sums and orders these lists itself; the
    /// client only turns <c>{ name, total, count }</c> into display rows. A missing key gives an
    /// empty list.</summary>
    private static List<(string Name, double Sum, int Count)> ReadSalesDim(string prop, JsonObject json)
    {
        // Each entry without a name gets a dash; a total or count that cannot be read as a number
        // is left at 0 rather than failing the whole list.
        var list = new List<(string, double, int)>();
        if (json[prop] is not JsonArray arr) return list;
        foreach (var n in arr)
        {
            var name = n?["name"]?.ToString();
            if (string.IsNullOrWhiteSpace(name)) name = "—";
            double sum = 0;
            int cnt = 0;
            try { sum = n?["total"]?.GetValue<double>() ?? 0; } catch { }
            try { cnt = n?["count"]?.GetValue<int>() ?? 0; } catch { }
            list.Add((name, sum, cnt));
        }
        return list;
    }

    private async Task LoadServerSalesAsync(DateTime from, DateTime to)
    {
        // Cleared first so an early return or a failure never leaves lists from an earlier load to
        // be exported.
        _branchSales = new List<DimRow>();
        _empSales = new List<DimRow>();

        // Only the master employee gets these lists; everyone else sees the same notice in both
        // places and no request is sent.
        if (!ServiceHost.Employee.IsMaster)
        {
            BranchSalesList.ItemsSource = null;
            EmpSalesList.ItemsSource = null;
            NoBranch.Text = "متاح للمدير فقط.";
            NoBranch.Visibility = Visibility.Visible;
            NoEmpSales.Text = "متاح للمدير فقط.";
            NoEmpSales.Visibility = Visibility.Visible;
            return;
        }

        try
        {
            // An empty store id is sent when no local license info exists.
            var storeId = ServiceHost.License.GetLocalInfo()?.StoreId ?? "";
            // Both ends go out as UTC round-trip ("o") strings.
            var (ok, json) = await ServiceHost.License.GetPosReportAsync(
                storeId, from.ToUniversalTime().ToString("o"),
                to.ToUniversalTime().ToString("o"));

            // Success needs both the call to succeed and the reply's own ok field to be true; a
            // missing or null field counts as failure.
            if (!ok || json?["ok"]?.GetValue<bool?>() != true)
            {
                // The report did not come back - tell the user plainly instead of leaving
                // both lists blank (and saying "no sales" when there are surely some).
                var reason = ok
                    ? json?["message"]?.ToString() ?? "ردّ الخادم غير متوقّع. حاول مرة أخرى."
                    : "تعذّر الوصول لخادم MT، تأكّد من الاتصال بالإنترنت ثم اضغط تحديث.";
                NoBranch.Text = reason;
                NoBranch.Visibility = Visibility.Visible;
                NoEmpSales.Text = reason;
                NoEmpSales.Visibility = Visibility.Visible;
                return;
            }

            // By branch.
            var byBranch = ReadSalesDim("byBranch", json);
            // These lists come already summed and ordered; BuildDim still keeps only the top 8 by
            // total.
            _branchSales = BuildDim(byBranch, _currency, showCount: true);
            BranchSalesList.ItemsSource = _branchSales;
            NoBranch.Text = "لا مبيعات كاشير مسجّلة في هذه الفترة.";
            NoBranch.Visibility = _branchSales.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // By employee - already grouped and ordered on the server.
            var byEmp = ReadSalesDim("byEmployee", json);
            _empSales = BuildDim(byEmp, _currency, showCount: true);
            EmpSalesList.ItemsSource = _empSales;
            NoEmpSales.Text = "لا مبيعات كاشير مسجّلة في هذه الفترة.";
            NoEmpSales.Visibility = _empSales.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            // Both lists show the same exception message.
            NoBranch.Text = "تعذّر جلب تقرير المبيعات: " + ex.Message;
            NoBranch.Visibility = Visibility.Visible;
            NoEmpSales.Text = NoBranch.Text;
            NoEmpSales.Visibility = Visibility.Visible;
        }
    }

    private void Export_Click(object sender, RoutedEventArgs _)
    {
        // _orders is 0 before any load and after an empty range, so both block the export.
        if (_orders == 0) { MessageDialog.Show("لا توجد بيانات للتصدير.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        // A quick range names the file by day count, e.g. report-30d-<today>.xlsx; a custom range
        // uses the loaded From and To dates.
        var dlg = new Microsoft.Win32.SaveFileDialog { Title = "تصدير التقرير", Filter = "Excel (*.xlsx)|*.xlsx", FileName = $"report-{(_days > 0 ? _days + "d" : $"{ServiceHost.Reports.From:yyyy-MM-dd}_{ServiceHost.Reports.To:yyyy-MM-dd}")}-{DateTime.Now:yyyy-MM-dd}.xlsx" };
        if (dlg.ShowDialog() != true) return;
        try
        {
            using var wb = new ClosedXML.Excel.XLWorkbook();
            var ws = wb.AddWorksheet("التقرير");
            // The sheet reads right to left to match the Arabic labels.
            ws.RightToLeft = true;
            ws.Cell(1, 1).Value = _days > 0 ? "ملخص آخر " + _days.ToString() + " يوم" : $"ملخص من {ServiceHost.Reports.From:yyyy-MM-dd} حتى {ServiceHost.Reports.To:yyyy-MM-dd}"; ws.Cell(1, 1).Style.Font.Bold = true; ws.Cell(1, 1).Style.Font.FontSize = 14;
            ws.Cell(3, 1).Value = "عدد الطلبات"; ws.Cell(3, 2).Value = _orders;
            ws.Cell(4, 1).Value = "إجمالي المبيعات"; ws.Cell(4, 2).Value = _revenue;
            // The average is worked out again from the stored totals, with the same zero-order
            // guard as the KPI.
            ws.Cell(5, 1).Value = "متوسط قيمة الطلب"; ws.Cell(5, 2).Value = _orders > 0 ? _revenue / _orders : 0;
            ws.Cell(6, 1).Value = "العملة"; ws.Cell(6, 2).Value = _currency;
            // r is the next free row; each section moves it forward, and ExportDim shares it
            // through the closure.
            var r = 8;
            ws.Cell(r, 1).Value = "الطلبات حسب الحالة"; ws.Cell(r, 1).Style.Font.Bold = true; r++;
            ws.Cell(r, 1).Value = "الحالة"; ws.Cell(r, 2).Value = "العدد"; ws.Cell(r, 3).Value = "الإجمالي"; ws.Row(r).Style.Font.Bold = true; r++;
            foreach (var s in _byStatus) { ws.Cell(r, 1).Value = s.Name; ws.Cell(r, 2).Value = s.Count; ws.Cell(r, 3).Value = s.Sum; r++; }
            r += 1;
            ws.Cell(r, 1).Value = "الأكثر مبيعًا (بالكمية)"; ws.Cell(r, 1).Style.Font.Bold = true; r++;
            ws.Cell(r, 1).Value = "المنتج"; ws.Cell(r, 2).Value = "الكمية"; ws.Row(r).Style.Font.Bold = true; r++;
            foreach (var t in _top) { ws.Cell(r, 1).Value = t.Name; ws.Cell(r, 2).Value = t.Qty; r++; }
            ExportDim("حسب طريقة الدفع", _payment);
            ExportDim("أعلى المدن", _cities);
            ExportDim("أكثر العملاء", _customers);
            ExportDim("حسب الفرع", _branchSales);
            ExportDim("حسب الموظف (حساب البيع المباشر)", _empSales);
            ws.Columns().AdjustToContents();
            wb.SaveAs(dlg.FileName);
            _main.ShowToast("تم تصدير التقرير", true);
            // The file is opened with its default program; a failure to open is ignored because
            // the export itself has already succeeded.
            try { Process.Start(new ProcessStartInfo { FileName = dlg.FileName, UseShellExecute = true }); } catch { }

            // Starts after one blank row, then writes a title, a header and one row per item; with
            // two statuses the product section title lands on row 13 and its header on row 14.
            void ExportDim(string title, List<DimRow> rows2)
            {
                r++;
                ws.Cell(r, 1).Value = title; ws.Cell(r, 1).Style.Font.Bold = true; r++;
                ws.Cell(r, 1).Value = "البند"; ws.Cell(r, 2).Value = "القيمة"; ws.Row(r).Style.Font.Bold = true; r++;
                // ValueText is written as text, so the count and amount stay in one cell.
                foreach (var d in rows2) { ws.Cell(r, 1).Value = d.Name; ws.Cell(r, 2).Value = d.ValueText; r++; }
            }
        }
        catch (Exception ex) { MessageDialog.Show("تعذّر التصدير:\n" + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void UpdateRangeButtons(int days)
    {
        // A custom range (0) or any count other than the four buttons leaves every button in the
        // ghost style.
        var active = (Style)FindResource("PrimaryButton");
        var inactive = (Style)FindResource("GhostButton");
        BtnR1.Style = days == 1 ? active : inactive;
        BtnR7.Style = days == 7 ? active : inactive;
        BtnR30.Style = days == 30 ? active : inactive;
        BtnR90.Style = days == 90 ? active : inactive;
    }

    private void SetLoading(bool on)
    {
        LoadingOverlay.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---------- KPI change indicator ----------
    private void SetChange(TextBlock tb, double cur, double prev)
    {
        // A previous value of 0 cannot give a percentage, so it shows "new" when there is a
        // current value and nothing otherwise, in the muted colour.
        if (prev <= 0) { tb.Text = cur > 0 ? "▲ جديد" : ""; tb.Foreground = (Brush)FindResource("MutedBrush"); return; }
        // A previous 200 against a current 250 gives an up arrow with 25%; against 150 a down
        // arrow with 25%; no change counts as up.
        var pct = (cur - prev) / prev * 100.0;
        var up = pct >= 0;
        tb.Text = (up ? "▲ " : "▼ ") + $"{Math.Abs(pct):0.#}% عن السابق";
        tb.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(up ? "#4ADE80" : "#F87171"));
    }

    /// <summary>
    /// Uses the same generic method names as the report service.
    /// </summary>
    private static string PaymentLabel(string m) => MelveRo.Core.Services.Reports.ReportsData.PaymentLabel(m);

    private static List<DimRow> BuildDim(IEnumerable<(string Name, double Sum, int Cnt)> groups, string currency, bool showCount)
    {
        // Ranks by revenue and keeps 8; bars scale to the largest, e.g. with a maximum of 300 a
        // sum of 100 gets 50 and a sum of 10 gets the minimum of 5; if every sum is 0 all bars are
        // 0 wide.
        var top = groups.OrderByDescending(g => g.Sum).Take(8).ToList();
        var max = top.Count > 0 ? top.Max(g => g.Sum) : 0;
        return top.Select(g => new DimRow(g.Name, $"{g.Sum:0.##} {currency}", showCount ? $"{g.Cnt} طلب" : "", max > 0 ? Math.Max(5, 150 * g.Sum / max) : 0)).ToList();
    }

    // ---------- Sales line chart (themed, non-cartoon) ----------
    private void SalesCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => DrawSalesChart();

    private void DrawSalesChart()
    {
        SalesCanvas.Children.Clear();
        var w = SalesCanvas.ActualWidth; var h = SalesCanvas.ActualHeight;
        // Nothing is drawn on a canvas that is not laid out yet or too small, or before any data
        // has loaded.
        if (w < 12 || h < 12 || _daily.Count == 0) return;

        // Raising the top to at least 1 keeps an all-zero series from dividing by zero; it draws
        // as a flat line on the bottom.
        var maxRev = Math.Max(1, _daily.Max(d => d.Rev));
        double padT = 10, padB = 4;
        var chartH = h - padT - padB;
        var n = _daily.Count;
        // Points spread evenly from the left edge to the right edge; a single point sits in the
        // middle.
        double X(int i) => n > 1 ? i * (w / (n - 1)) : w / 2;
        // Inverts the axis because Canvas y grows downward: with a height of 110 the chart area is
        // 96, so maxRev maps to 10 and 0 maps to 106.
        double Y(double rev) => padT + chartH - (rev / maxRev * chartH);

        var accent = (SolidColorBrush)FindResource("AccentBrush");
        var fill = new SolidColorBrush(accent.Color);                                            // line
        var fillArea = new SolidColorBrush(Color.FromArgb(42, accent.Color.R, accent.Color.G, accent.Color.B)); // area tint ~16%
        var grid = (SolidColorBrush)FindResource("BorderBrush");

        // gridlines
        for (var g = 1; g <= 3; g++)
        {
            // Three lines at one, two and three quarters of the chart height.
            var y = padT + chartH * g / 4;
            SalesCanvas.Children.Add(new System.Windows.Shapes.Line { X1 = 0, X2 = w, Y1 = y, Y2 = y, Stroke = grid, StrokeThickness = 0.6, Opacity = 0.5 });
        }

        // area fill under the line
        var pts = new PointCollection();
        for (var i = 0; i < n; i++) pts.Add(new Point(X(i), Y(_daily[i].Rev)));
        // The area polygon runs down to the bottom edge at the first and last x so the tint fills
        // under the whole line.
        var area = new PointCollection { new Point(X(0), h) };
        foreach (var p in pts) area.Add(p);
        area.Add(new Point(X(n - 1), h));
        SalesCanvas.Children.Add(new System.Windows.Shapes.Polygon { Points = area, Fill = fillArea });

        // line
        if (n > 1)
            SalesCanvas.Children.Add(new System.Windows.Shapes.Polyline { Points = pts, Stroke = fill, StrokeThickness = 2.5, StrokeLineJoin = PenLineJoin.Round });

        // peak marker
        var peakIdx = 0;
        // Strict > keeps the earliest of tied days, matching the peak chosen for the KPI text.
        for (var i = 1; i < n; i++) if (_daily[i].Rev > _daily[peakIdx].Rev) peakIdx = i;
        if (_daily[peakIdx].Rev > 0)
        {
            var dot = new System.Windows.Shapes.Ellipse { Width = 8, Height = 8, Fill = fill };
            Canvas.SetLeft(dot, X(peakIdx) - 4); Canvas.SetTop(dot, Y(_daily[peakIdx].Rev) - 4);
            SalesCanvas.Children.Add(dot);
        }
    }

    // ---------- Orders-by-status donut ----------
    private void DrawStatusDonut()
    {
        DonutCanvas.Children.Clear();
        const double size = 140;
        var cx = size / 2; var cy = size / 2;
        const double radius = 56;
        const double thick = 20;

        var total = _byStatus.Sum(s => s.Count);
        // No statuses, or only zero counts, leave the donut empty.
        if (total <= 0) return;

        // single status: full ring
        if (_byStatus.Count == 1)
        {
            // A single status is drawn as a full stroked circle because an arc whose start and end
            // meet draws nothing.
            DonutCanvas.Children.Add(new System.Windows.Shapes.Ellipse { Width = radius * 2, Height = radius * 2, Stroke = _byStatus[0].Brush, StrokeThickness = thick, Fill = Brushes.Transparent });
            Canvas.SetLeft(DonutCanvas.Children[^1], cx - radius); Canvas.SetTop(DonutCanvas.Children[^1], cy - radius);
        }
        else
        {
            // -90 degrees is the top of the circle, since Canvas y grows downward, and slices go
            // clockwise: counts of 3 and 1 give 270 and 90 degrees.
            double start = -90;
            foreach (var s in _byStatus)
            {
                var sweep = 360.0 * s.Count / total;
                // Skips slices too thin to show, without moving the start angle.
                if (sweep <= 0.01) continue;
                DonutCanvas.Children.Add(ArcPath(cx, cy, radius, start, start + sweep, thick, s.Brush));
                start += sweep;
            }
        }

        // The centre shows the loaded order total, which can differ from the sum of the status
        // counts.
        var center = new TextBlock { Text = _orders.ToString(), FontSize = 22, FontWeight = FontWeights.Bold, Foreground = (Brush)FindResource("TextBrush"), TextAlignment = TextAlignment.Center, Width = size };
        Canvas.SetLeft(center, 0); Canvas.SetTop(center, cy - 20);
        DonutCanvas.Children.Add(center);
        var sub = new TextBlock { Text = "طلب", FontSize = 11, Foreground = (Brush)FindResource("MutedBrush"), TextAlignment = TextAlignment.Center, Width = size };
        Canvas.SetLeft(sub, 0); Canvas.SetTop(sub, cy + 6);
        DonutCanvas.Children.Add(sub);
    }

    private static System.Windows.Shapes.Path ArcPath(double cx, double cy, double r, double a0, double a1, double thick, Brush stroke)
    {
        // Both ends are placed on the circle from degree angles; the stroke thickness then widens
        // the arc evenly about that radius.
        var start = a0 * Math.PI / 180.0;
        var end = a1 * Math.PI / 180.0;
        var p0 = new Point(cx + r * Math.Cos(start), cy + r * Math.Sin(start));
        var p1 = new Point(cx + r * Math.Cos(end), cy + r * Math.Sin(end));
        var figure = new PathFigure { StartPoint = p0, IsClosed = false };
        // The large-arc flag is needed once a slice passes 180 degrees, otherwise WPF would draw
        // the shorter arc between the same two points.
        figure.Segments.Add(new ArcSegment(p1, new Size(r, r), 0, (a1 - a0) > 180, SweepDirection.Clockwise, true));
        var geo = new PathGeometry();
        geo.Figures.Add(figure);
        return new System.Windows.Shapes.Path { Data = geo, Stroke = stroke, StrokeThickness = thick, StrokeStartLineCap = PenLineCap.Flat, StrokeEndLineCap = PenLineCap.Flat };
    }

    // ---------- display rows ----------
    // XAML binds these to named properties.

    public sealed record StatusAgg(string Name, int Count, double Sum, string Currency, string ColorHex)
    {
        public string SumText => $"{Sum:0.##} {Currency}";
        /// <summary>
        /// Makes a new brush on each read from the hex stored in the record.
        /// </summary>
        public Brush Brush => new SolidColorBrush((Color)ColorConverter.ConvertFromString(ColorHex));
    }

    public sealed record TopAgg(string Name, double Qty, double BarWidth)
    {
        /// <summary>
        /// Shows up to two decimals, so whole quantities show no decimal point.
        /// </summary>
        public string QtyText => Qty.ToString("0.##");
    }

    public sealed record DimRow(string Name, string AmountText, string CountText, double BarWidth)
    {
        /// <summary>
        /// Rows built without counts show only the amount; otherwise count and amount join with a
        /// dot.
        /// </summary>
        public string ValueText => string.IsNullOrEmpty(CountText) ? AmountText : $"{CountText} · {AmountText}";
    }
}
