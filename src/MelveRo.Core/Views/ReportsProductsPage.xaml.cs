/*
 * Shows item KPIs plus the best-selling and slowest-moving products for the range loaded in the
 * shared report service, and builds an export of the same data. Render and Doc both start from
 * TopProductsByQty, which is ordered by quantity descending. The slow lists sort it again
 * ascending. Render runs after the range bar loads and on every later range load. The range bar
 * calls Doc when exporting.
 */
using System.Windows;
using System.Windows.Controls;
using MelveRo.Core.Services.Reports;
using MelveRo.Core.Views.Controls;

namespace MelveRo.Core.Views;

/// <summary>صفحة «المنتجات»: الأكثر مبيعًا والأبطأ حركة، في الفترة المحددة.</summary>
public partial class ReportsProductsPage : Page
{
    private readonly MainWindow _main;

    public ReportsProductsPage(MainWindow main)
    {
        _main = main;
        InitializeComponent();
        RangeBar.Title = "تقرير المنتجات";
        RangeBar.BuildDoc = Doc;
        RangeBar.RangeLoaded += Render;
        Loaded += async (_, _) => { await RangeBar.EnsureLoadedAsync(); Render(); };
    }

    private void Render()
    {
        var r = ServiceHost.Reports;
        // Until report data is loaded nothing is drawn and the cards keep any earlier content.
        if (!r.IsLoaded) return;
        var top = r.TopProductsByQty();                 // مرتّب الأكثر مبيعًا أولًا

        KpiItems.Text = r.ItemsSold.ToString("0.##");
        KpiDistinct.Text = top.Count.ToString();
        // For example, 45 items over 10 orders gives 4.5. Zero orders shows a dash.
        KpiPerOrder.Text = r.Orders > 0 ? (r.ItemsSold / r.Orders).ToString("0.##") : "—";

        TopCard.Title = "الأكثر مبيعًا";
        TopCard.Hint = "حسب عدد القطع";
        TopCard.Show(top.Take(10), r.Currency, false, false, 10);

        SlowCard.Title = "الأبطأ حركة";
        SlowCard.Hint = "أقل المنتجات مبيعًا في الفترة";
        // Ascending order puts the lowest quantities first. With ten or fewer products, both cards
        // list the same products in reverse order.
        var slow = top.OrderBy(p => p.Value).Take(10).ToList();
        if (slow.Count == 0) SlowCard.ShowEmpty("لا مبيعات في هذه الفترة.");
        else SlowCard.ShowRows(slow.Select(p => new DimCard.Row(p.Name, $"{p.Value:0.##} قطعة", 0)));
    }

    /// <summary>تصدير بالصيغة المختارة: المنتجات + الأكثر مبيعًا + الأبطأ حركة.</summary>
    private ReportDoc Doc()
    {
        var r = ServiceHost.Reports;
        var top = r.TopProductsByQty();
        // This sum is the denominator for every share column.
        var totalQty = top.Sum(p => p.Value);

        var kpis = new List<ReportKpi>
        {
            new("القطع المباعة", $"{r.ItemsSold:#,##0.##}"),
            new("منتجات مختلفة تم بيعها", $"{top.Count:#,##0}"),
            new("متوسط القطع لكل طلب", r.Orders > 0 ? $"{(r.ItemsSold / r.Orders):#,##0.##}" : "—"),
        };

        var cols = new[]
        {
            new ReportCol("المنتج", ColKind.Text, Total: false),
            new ReportCol("الكمية", ColKind.Number, Total: true),
            new ReportCol("نسبة من الإجمالي", ColKind.Percent, Total: false),
        };
        // The share is a fraction for a Percent column, for example 25 of 200 is 0.125. A zero
        // total gives 0 instead of dividing.
        static List<ReportRow> rows(IEnumerable<Dim> src, double totalQty) =>
            src.Select(p => new ReportRow(p.Name, p.Value, totalQty > 0 ? p.Value / totalQty : 0.0)).ToList();

        // The three sections reuse the same columns: all products, the first 20 by quantity, and
        // the 20 lowest.
        var sections = new List<ReportSection>
        {
            new("كل المنتجات المباعة", cols, rows(top, totalQty), "مرتّبة من الأكثر إلى الأقل"),
            new("الأكثر مبيعًا", cols, rows(top.Take(20), totalQty), "أعلى 20 منتجًا"),
            new("الأبطأ حركة", cols, rows(top.OrderBy(p => p.Value).Take(20), totalQty),
                "أقل 20 منتجًا مبيعًا، مرشّحة لمراجعة السعر أو العرض"),
        };

        return new ReportDoc("تقرير المنتجات",
            $"من {r.From:yyyy-MM-dd} حتى {r.To:yyyy-MM-dd}", kpis, sections) { Currency = r.Currency };
    }
}
