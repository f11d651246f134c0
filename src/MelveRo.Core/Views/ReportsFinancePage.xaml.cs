/*
 * Shows a finance report for the shared report date range. It loads every payment transaction in
 * that range, totals the collected, refunded, net and pending amounts, groups collected payments
 * by method, and pages through the raw list. The first Loaded event and each range change both go
 * through LoadAsync, which fills _tx and then calls Render. Doc rebuilds the same figures from _tx
 * for export, and clicking a row opens its order in the main window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelveRo.Core.Controls;
using MelveRo.Core.Models;
using MelveRo.Core.Services;
using MelveRo.Core.Services.Demo;
using MelveRo.Core.Services.Reports;

namespace MelveRo.Core.Views;

/// <summary>
/// «التقرير المالي»: تجميع المعاملات (التحصيل والمرتجعات والمعلّقة) مع العمليات
/// نفسها. بيقرأ المعاملات بنفس فلتر النطاق وبيجمّعها محلياً في نفس الفترة.
/// الملغية مش محصَّلة ولا مرتجعة فمش بتدخل في الأرقام الثلاثة، بس بتتعرض جنب
/// المعلّقة عشان صاحب المتجر يلاقيها في قائمة العمليات.
/// </summary>
public partial class ReportsFinancePage : Page
{
    private readonly MainWindow _main;
    /// <summary>
    /// Guards against overlapping fetches. A range change that arrives mid-load sets _reloadPending
    /// instead, so the finally block runs one more load with the newest range rather than dropping
    /// it.
    /// </summary>
    private bool _loading;
    private bool _reloadPending;   // النطاق اتغيّر أثناء تحميل شغّال
    /// <summary>
    /// Holds the full, unpaged transaction list for the current range. Render, paging and Doc all
    /// read it, so replacing it changes all three.
    /// </summary>
    private List<PaymentTransaction> _tx = new();

    public ReportsFinancePage(MainWindow main)
    {
        _main = main;
        InitializeComponent();
        RangeBar.Title = "التقرير المالي";
        RangeBar.RangeLoaded += OnRangeChanged;
        // Export calls Doc at export time, so it reads whatever _tx holds then.
        RangeBar.BuildDoc = Doc;
        TxPager.PageChanged += OnTxPage;
        Loaded += async (_, _) =>
        {
            // Runs first so the range is available when LoadAsync reads From/To. If IsLoaded is
            // false, the dates go to the API as null.
            await RangeBar.EnsureLoadedAsync();
            await LoadAsync();
        };
    }

    // لفة الصفحة: الـ KPIs بتعتمد على كل الصفوف اللي في الـ range مش صفحة
    // بعينها، فمفيش تجميع محلي متشعي، بنقسم شريحة العمليات بس.
    private void OnTxPage(int _) => TxList.ItemsSource =
        TxPager.Slice(_tx, $"{_tx.Count} عملية").ToList();

    /// <summary>
    /// The returned task is discarded. Overlapping calls are absorbed by the _loading flag.
    /// </summary>
    private void OnRangeChanged() => LoadAsync();

    // فتح الطلب من صف العملية: OrderId لو موجود، لو لأ ReferenceId.
    private async void Row_Click(object sender, MouseButtonEventArgs e)
    {
        if (!RowInteraction.IsRowActivation(e)) return;
        if (sender is not FrameworkElement fe || fe.Tag is not PaymentTransaction t) return;
        // A positive OrderId wins. For example, OrderId 0 with ReferenceId 1234 opens order 1234,
        // and if neither is positive nothing opens.
        long orderId = t.OrderId > 0 ? t.OrderId : t.ReferenceId;
        if (orderId <= 0) return;
        await _main.OpenOrderAsync(orderId);
    }

    private async Task LoadAsync()
    {
        if (_loading) { _reloadPending = true; return; }
        // Demo mode works without a connected session.
        if (!ServiceHost.Session.IsConnected && !DemoData.Enabled)
        {
            ShowNoData("المتجر غير مربوط.");
            return;
        }
        _loading = true;
        try
        {
            // Returns to the first page so a new, shorter list doesn't keep an out-of-range page
            // index.
            TxPager.Reset();
            var r = ServiceHost.Reports;
            string? from = r.IsLoaded ? r.From.ToString("yyyy-MM-dd") : null;
            string? to = r.IsLoaded ? r.To.ToString("yyyy-MM-dd") : null;
            var page = DemoData.Enabled
                ? DemoData.Transactions()
                : await ServiceHost.Api.ListTransactionsAsync(1, 100, null, from, to);
            _tx = page.Items;
            // Fetches pages 2..TotalPages one after another. With TotalPages 3 that makes three
            // calls in total, appending to the same list page.Items returned. Demo data skips the
            // loop.
            for (int p = 2; !DemoData.Enabled && p <= page.TotalPages; p++)
                _tx.AddRange((await ServiceHost.Api.ListTransactionsAsync(p, 100, null, from, to)).Items);
            Render();
        }
        catch (Exception ex)
        {
            // Cleared so Doc returns null and paging shows nothing left over from the last range.
            _tx = new();
            ShowNoData("تعذّر جلب العمليات المالية: " + ex.Message);
        }
        finally
        {
            _loading = false;
            // Runs only after _loading is cleared, otherwise the recursive call would just set the
            // flag again.
            if (_reloadPending) { _reloadPending = false; await LoadAsync(); }
        }
    }

    private void Render()
    {
        // Uses the first transaction with a non-empty currency, then the report currency, then "".
        // The later Trim() drops the trailing space when it is empty.
        string currency = _tx.FirstOrDefault(t => t.Currency.Length > 0)?.Currency ?? ServiceHost.Reports.Currency ?? "";

        var collected = _tx.Where(t => t.IsPaid).ToList();
        var refunded = _tx.Where(t => t.IsRefund).ToList();
        var pending = _tx.Where(t => t.IsPending).ToList();
        double collectedSum = collected.Sum(t => t.Amount);
        double refundedSum = refunded.Sum(t => t.Amount);
        // Pending amounts stay out of the net. For example, 500 collected and 120 refunded give
        // 380.
        double netSum = collectedSum - refundedSum;

        // The screen uses 0.## (1234.5), while Doc uses #,##0.00 (1,234.50).
        KpiCollected.Text = $"{collectedSum:0.##} {currency}".Trim();
        KpiCollectedSub.Text = $"{collected.Count} عملية";
        KpiRefunded.Text = $"{refundedSum:0.##} {currency}".Trim();
        KpiRefundedSub.Text = $"{refunded.Count} عملية";
        KpiNet.Text = $"{netSum:0.##} {currency}".Trim();
        KpiPending.Text = $"{pending.Sum(t => t.Amount):0.##} {currency}".Trim();
        KpiPendingSub.Text = $"{pending.Count} عملية";

        // Canceled transactions only feed this note and the list, never the KPIs.
        var canceled = _tx.Where(t => t.IsCanceled).ToList();
        if (canceled.Count > 0)
        {
            CanceledNote.Text = $"وكمان {canceled.Count} عملية ملغية بقيمة " +
                $"{canceled.Sum(t => t.Amount):0.##} {currency}، مش داخلة في الأرقام فوق " +
                "لأنها لا محصَّلة ولا مرتجعة، وبتلاقيها في قائمة العمليات تحت.";
            CanceledNote.Visibility = Visibility.Visible;
        }
        else
        {
            CanceledNote.Visibility = Visibility.Collapsed;
        }

        // طرق الدفع (من التحصيلات فقط، مش المرتجعات ولا المعلّقة).
        var methods = collected
            .GroupBy(t => t.MethodText.Length > 0 ? t.MethodText : "غير محدّد")
            .Select(g => (Method: g.Key, Amount: g.Sum(x => x.Amount), Count: g.Count()))
            .OrderByDescending(g => g.Amount)
            .ToList();
        // Methods are sorted descending, so the first holds the largest amount and bars scale
        // against it. With a max of 200, a method with 50 gets 65px, and small non-zero shares
        // still get at least 4px.
        double max = methods.Count > 0 ? methods[0].Amount : 0;
        MethodsList.ItemsSource = methods
            .Select(g => new MethodRow(g.Method, g.Amount, g.Count, currency, max))
            .ToList();
        MethodsEmpty.Visibility = methods.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Set before slicing so the first slice uses 25 rows.
        TxPager.PageSize = 25;
        TxList.ItemsSource = TxPager.Slice(_tx, $"{_tx.Count} عملية").ToList();
        TxEmpty.Text = _tx.Count == 0 ? "لا توجد عمليات في هذه الفترة." : "";
        TxEmpty.Visibility = _tx.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>التقرير للتصدير والطباعة: أرقام التحصيل، حسب طريقة الدفع، والعمليات نفسها.</summary>
    private ReportDoc? Doc()
    {
        // With no transactions there is nothing to export.
        if (_tx.Count == 0) return null;
        var r = ServiceHost.Reports;
        // Unlike Render, there is no "" fallback here, so the result is r.Currency whenever no
        // transaction carries one.
        string currency = _tx.FirstOrDefault(t => t.Currency.Length > 0)?.Currency ?? r.Currency;
        var paid = _tx.Where(t => t.IsPaid).ToList();
        // This is a total, not a list, because the export needs only the sum.
        var refunded = _tx.Where(t => t.IsRefund).Sum(t => t.Amount);
        var money = ColKind.Money;
        return new ReportDoc("التقرير المالي", r.IsLoaded ? $"من {r.From:yyyy-MM-dd} حتى {r.To:yyyy-MM-dd}" : "",
            new[]
            {
                new ReportKpi("المحصَّل", $"{paid.Sum(t => t.Amount):#,##0.00} {currency}", $"{paid.Count} عملية"),
                new ReportKpi("المرتجع", $"{refunded:#,##0.00} {currency}"),
                new ReportKpi("الصافي", $"{paid.Sum(t => t.Amount) - refunded:#,##0.00} {currency}"),
                new ReportKpi("المعلّق", $"{_tx.Where(t => t.IsPending).Sum(t => t.Amount):#,##0.00} {currency}"),
            },
            new[]
            {
                new ReportSection("حسب طريقة الدفع",
                    new[] { new ReportCol("الطريقة"), new ReportCol("المبلغ", money, true), new ReportCol("العمليات", ColKind.Number, true) },
                    paid.GroupBy(t => t.MethodText.Length > 0 ? t.MethodText : "غير محدّد")
                        .Select(g => new ReportRow(g.Key, g.Sum(t => t.Amount), (double)g.Count())).ToList()),
                new ReportSection("العمليات",
                    new[] { new ReportCol("الطلب"), new ReportCol("العميل"), new ReportCol("الطريقة"), new ReportCol("الحالة"), new ReportCol("المبلغ", money, true) },
                    _tx.Select(t => new ReportRow($"#{t.ReferenceId}", t.CustomerName, t.MethodText, t.StatusName, t.Amount)).ToList()),
            })
        { Currency = currency };
    }

    /// <summary>
    /// Used both when the store isn't connected and when a load fails. The same message fills both
    /// empty placeholders.
    /// </summary>
    private void ShowNoData(string msg)
    {
        KpiCollected.Text = KpiRefunded.Text = KpiNet.Text = KpiPending.Text = "—";
        KpiCollectedSub.Text = KpiRefundedSub.Text = KpiPendingSub.Text = "";
        MethodsList.ItemsSource = null;
        MethodsEmpty.Text = msg;
        MethodsEmpty.Visibility = Visibility.Visible;
        TxList.ItemsSource = null;
        TxEmpty.Text = msg;
        TxEmpty.Visibility = Visibility.Visible;
    }

    /// <summary>صف «حسب طريقة الدفع» جاهز للـ Binding.</summary>
    private sealed record MethodRow(string Method, double Amount, int Count, string Currency, double MaxAmount)
    {
        /// <summary>
        /// For example, 12.50 shows as "12.5 SAR", and it is trimmed when Currency is empty.
        /// </summary>
        public string AmountText => $"{Amount:0.##} {Currency}".Trim();
        public string CountText => $"{Count} عملية";
        // أقصى عرض 260px، تناسب خطي مع أكبر طريقة.
        public double BarWidth => MaxAmount <= 0 ? 0 : Math.Max(4, Amount / MaxAmount * 260);
    }
}
