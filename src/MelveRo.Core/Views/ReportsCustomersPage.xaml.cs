/*
 * Builds a customer report page: buyer, repeat-buyer and revenue-per-buyer figures plus ranked
 * cards for customers, cities and payment methods, all read from the shared ServiceHost.Reports
 * service. The range bar drives loading, and Render runs after the first load and again on each
 * RangeLoaded. Doc rebuilds the same figures as an exportable document for the range bar.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelveRo.Core.Services;
using MelveRo.Core.Services.Reports;

namespace MelveRo.Core.Views;

public partial class ReportsCustomersPage : Page
{
    private readonly MainWindow _main;

    public ReportsCustomersPage(MainWindow main)
    {
        _main = main;
        InitializeComponent();
        RangeBar.Title = "تقرير العملاء";
        // The range bar gets Doc as a delegate and calls it itself whenever it needs the document.
        RangeBar.BuildDoc = Doc;
        RangeBar.RangeLoaded += Render;
        // The initial load is awaited so that Render finds the report data loaded.
        Loaded += async (_, _) => { await RangeBar.EnsureLoadedAsync(); Render(); };
    }

    private void Render()
    {
        var r = ServiceHost.Reports;
        if (!r.IsLoaded) return;
        var cust = r.ByCustomer();
        var (rep, oneTime) = r.CustomerLoyalty();
        // Buyers split into repeat and one-time; for example 30 repeat plus 70 one-time gives 100
        // buyers, a 30% hint, and revenue 5000 gives 50 per buyer.
        var total = rep + oneTime;

        KpiBuyers.Text = total.ToString();
        KpiRepeat.Text = rep.ToString();
        // With no buyers the hint stays empty and the value shows a dash, so nothing is divided by
        // zero.
        KpiRepeatHint.Text = total > 0 ? $"{(double)rep / total * 100:0.#}% من العملاء" : "";
        KpiValue.Text = total > 0 ? $"{r.Revenue / total:0.##} {r.Currency}" : "—";

        TopCustomersCard.Title = "أفضل العملاء";
        TopCustomersCard.Hint = "حسب إجمالي الإنفاق";
        TopCustomersCard.Show(cust, r.Currency, true, true, 8);
        CitiesCard.Title = "المبيعات حسب المدينة";
        CitiesCard.Show(r.ByCity(), r.Currency, true, true, 8);
        PaymentCard.Title = "طرق الدفع";
        PaymentCard.Show(r.ByPayment(), r.Currency, true, true, 8);
    }

    private ReportDoc Doc()
    {
        var r = ServiceHost.Reports;
        var (rep, oneTime) = r.CustomerLoyalty();
        var total = rep + oneTime;
        ReportCol[] cols(string first) => new[] { new ReportCol(first, ColKind.Text, false), new ReportCol("الإيراد", ColKind.Money, true), new ReportCol("الطلبات", ColKind.Number, true), new ReportCol("نسبة من الإيراد", ColKind.Percent, false) };
        // Each row's share is its value over total revenue, for example 1200 of 4800 gives 0.25;
        // zero revenue gives 0.
        List<ReportRow> rows(IEnumerable<Dim> src) => src.Select(x => new ReportRow(x.Name, x.Value, (double)x.Count,
            r.Revenue > 0 ? x.Value / r.Revenue : 0)).ToList();
        return new ReportDoc("تقرير العملاء", $"من {r.From:yyyy-MM-dd} حتى {r.To:yyyy-MM-dd}",
            new[] { new ReportKpi("عملاء اشتروا", $"{total:#,##0}"), new ReportKpi("عملاء متكرّرون", $"{rep:#,##0}", total > 0 ? $"{(double)rep / total * 100:0.#}% من العملاء" : null), new ReportKpi("عملاء لمرة واحدة", $"{oneTime:#,##0}"), new ReportKpi("متوسط قيمة العميل", total > 0 ? $"{r.Revenue / total:#,##0.00} {r.Currency}" : "—") },
            new[] { new ReportSection("أفضل العملاء", cols("العميل"), rows(r.ByCustomer()), "مرتّبون حسب إجمالي الإنفاق"), new ReportSection("المبيعات حسب المدينة", cols("المدينة"), rows(r.ByCity())), new ReportSection("طرق الدفع", cols("الطريقة"), rows(r.ByPayment())) })
        { Currency = r.Currency };
    }
}
