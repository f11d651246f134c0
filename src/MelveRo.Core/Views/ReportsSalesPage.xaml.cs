/*
 * Fills a sales report page from the shared `ServiceHost.Reports` data. On load, the page asks the
 * range bar to ensure data is loaded and then calls `Render`. `Render` runs again whenever the
 * range bar raises `RangeLoaded`, and it writes KPI text, period deltas, best and worst day, and
 * three breakdown cards. `Doc` rebuilds the same figures as a `ReportDoc`, and the range bar
 * receives it as its document builder.
 */
using MelveRo.Core.Services.Reports;
using MelveRo.Core.Views.Controls;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace MelveRo.Core.Views;

/// <summary>
/// Sales report: KPIs with period-over-period delta, weekday, daily and
/// status breakdowns, best/worst day. Built by
/// <see cref="ReportsData"/>.
/// </summary>
public partial class ReportsSalesPage : Page
{
    private readonly MainWindow _main;

    public ReportsSalesPage(MainWindow main)
    {
        _main = main;
        InitializeComponent();

        RangeBar.Title = "تقرير المبيعات";
        // Hands the method itself, not a built document, so each call reads whatever data is
        // current at that moment.
        RangeBar.BuildDoc  = Doc;
        RangeBar.RangeLoaded += Render;
        // Renders after awaiting the load, so the page fills on first display as well as on later
        // range changes.
        Loaded += async (_, _) => { await RangeBar.EnsureLoadedAsync(); Render(); };
    }

    private void Render()
    {
        var r = ServiceHost.Reports;
        // Returns before any data exists and leaves the controls as they were.
        if (!r.IsLoaded) return;

        KpiRevenue.Text = $"{r.Revenue:0.##} {r.Currency}";
        KpiOrders.Text  = r.Orders.ToString();
        // With zero orders the average is shown as a dash instead of a number.
        KpiAvg.Text     = r.Orders > 0 ? $"{r.AvgOrder:0.##} {r.Currency}" : "—";
        // Counts days inclusively: From the 1st to To the 7th gives 6 + 1 = 7. `Max` keeps the
        // divisor at least 1 when To falls before From.
        int days = System.Math.Max(1, (int)(r.To.Date - r.From.Date).TotalDays + 1);
        KpiPerDay.Text  = $"{r.Revenue / days:0.##} {r.Currency}";

        SetDelta(KpiRevenueDelta, ReportsData.Delta(r.Revenue, r.PrevRevenue));
        SetDelta(KpiOrdersDelta,  ReportsData.Delta(r.Orders, r.PrevOrders));
        SetDelta(KpiAvgDelta,     ReportsData.Delta(r.AvgOrder, r.PrevAvgOrder));

        // Either day can be null, and then a dash and empty value text are shown.
        var (best, worst) = r.BestWorstDay();
        BestDay.Text    = best  == null ? "—" : best.Day.ToString("yyyy-MM-dd");
        BestDayVal.Text = best  == null ? "" : $"{best.Revenue:0.##} {r.Currency} · {best.Orders} طلب";
        WorstDay.Text   = worst == null ? "—" : worst.Day.ToString("yyyy-MM-dd");
        WorstDayVal.Text= worst == null ? "" : $"{worst.Revenue:0.##} {r.Currency} · {worst.Orders} طلب";

        WeekdayCard.Title = "الأداء حسب يوم الأسبوع";
        WeekdayCard.Hint  = "يوضّح أقوى أيامك";
        WeekdayCard.Show(r.ByWeekday(), r.Currency, true, true, 7);

        DailyCard.Title = "أعلى الأيام إيرادًا";
        // Keeps only days that had orders and converts each into a dated `Dim` for the card.
        var hot = r.Daily().Where(p => p.Orders > 0)
            .Select(p => new Dim(p.Day.ToString("yyyy-MM-dd"), p.Revenue, p.Orders)).ToList();
        DailyCard.Show(hot, r.Currency, true, true, 10);

        StatusCard.Title = "الطلبات حسب الحالة";
        StatusCard.Show(r.ByStatus(), r.Currency, true, true, 8);
    }

    /// <summary>
    /// A null delta shows a muted no-comparison text. Otherwise it shows an arrow with the absolute
    /// percent at one decimal, so -12.34 becomes ▼ 12.3%. Zero counts as a rise and uses the accent
    /// brush.
    /// </summary>
    private void SetDelta(TextBlock t, double? delta)
    {
        if (delta is null) { t.Text = "لا مقارنة متاحة"; t.Foreground = (System.Windows.Media.Brush)FindResource("MutedBrush"); return; }
        double d = delta.Value;
        t.Text = $"{(d >= 0 ? "▲" : "▼")} {System.Math.Abs(d):0.#}% عن الفترة السابقة";
        t.Foreground = (System.Windows.Media.Brush)FindResource(d >= 0 ? "AccentBrush" : "DangerBrush");
    }

    // ── Export ─────────────────────────────────────────────────────────────
    internal static string FormatDelta(double? v) => v is double d ? $"{(d >= 0 ? "▲" : "▼")} {System.Math.Abs(d):0.#}% عن الفترة السابقة" : "لا مقارنة متاحة";

    /// <summary>
    /// Unlike the screen, it formats with thousand separators and two fixed decimals, so 1234.5
    /// becomes 1,234.50. It does not check `IsLoaded` before reading the data.
    /// </summary>
    private ReportDoc Doc()
    {
        var r = ServiceHost.Reports;
        int days = System.Math.Max(1, (int)(r.To.Date - r.From.Date).TotalDays + 1);
        var (best, worst) = r.BestWorstDay();
        var kpis = new System.Collections.Generic.List<ReportKpi>
        {
            new("الإيراد", $"{r.Revenue:#,##0.00} {r.Currency}", FormatDelta(ReportsData.Delta(r.Revenue, r.PrevRevenue))),
            new("الطلبات", $"{r.Orders:#,##0}", FormatDelta(ReportsData.Delta(r.Orders, r.PrevOrders))),
            new("متوسط قيمة الطلب", r.Orders > 0 ? $"{r.AvgOrder:#,##0.00} {r.Currency}" : "—" , FormatDelta(ReportsData.Delta(r.AvgOrder, r.PrevAvgOrder))),
            new("متوسط الإيراد اليومي", $"{r.Revenue / days:#,##0.00} {r.Currency}", $"على مدى {days} يوم"),
            new("أفضل يوم", best == null ? "—" : best.Day.ToString("yyyy-MM-dd"), best == null ? null : $"{best.Revenue:#,##0.00} {r.Currency} · {best.Orders} طلب"),
            new("أضعف يوم", worst == null ? "—" : worst.Day.ToString("yyyy-MM-dd"), worst == null ? null : $"{worst.Revenue:#,##0.00} {r.Currency} · {worst.Orders} طلب"),
        };

        // These column objects are shared by several sections below.
        var colD = new ReportCol("اليوم", ColKind.Text);
        var colR = new ReportCol("الإيراد", ColKind.Money, true);
        var colO = new ReportCol("الطلبات", ColKind.Number, true);
        var colA = new ReportCol("متوسط الطلب", ColKind.Money);

        var daily = r.Daily().Where(p => p.Orders > 0)
            .Select(p => new ReportRow(p.Day.ToString("yyyy-MM-dd"), p.Revenue, (double)p.Orders, p.Orders > 0 ? p.Revenue / p.Orders : 0)).ToList();

        // The status section swaps the day column for a status column and keeps the other three.
        var sections = new System.Collections.Generic.List<ReportSection>
        {
            new("الإيراد اليومي", new[] { colD, colR, colO, colA }, daily, "كل يوم فيه بيع خلال الفترة"),
            new("الأداء حسب يوم الأسبوع", new[] { colD, colR, colO, colA }, ToRows(r.ByWeekday()), "يوضّح أقوى أيامك"),
            new("الطلبات حسب الحالة", new[] { new ReportCol("الحالة", ColKind.Text), colR, colO, colA }, ToRows(r.ByStatus())),
        };

        return new ReportDoc("تقرير المبيعات", $"من {r.From:yyyy-MM-dd} حتى {r.To:yyyy-MM-dd}", kpis, sections) { Currency = r.Currency };
    }

    /// <summary>
    /// Averages each row as Value divided by Count, so Value 300 with Count 4 gives 75. A zero
    /// count yields 0 rather than dividing by zero.
    /// </summary>
    internal static System.Collections.Generic.List<ReportRow> ToRows(System.Collections.Generic.IEnumerable<Dim> src) =>
        src.Select(x => new ReportRow(x.Name, x.Value, (double)x.Count, x.Count > 0 ? x.Value / x.Count : 0)).ToList();
}
