/*
 * Shows a cashier and branch sales report for the current store, fetched from a remote service,
 * and only to master employees. On load the page waits for the range bar, then renders. Each later
 * range load renders again through the RangeLoaded event. Rendering fills three KPI texts and two
 * dimension cards. It also caches the total, the count and the branch and employee lists in
 * fields, so Doc can build an export from the last successful fetch without requesting again.
 */
using MelveRo.Core.Services.Reports;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

namespace MelveRo.Core.Views;

/// <summary>تقرير الكاشير والفروع.</summary>
public partial class ReportsPosPage : Page
{
    private readonly MainWindow _main;
    /// <summary>
    /// These are set only after a good response, so a failed refresh leaves the previous figures
    /// for export.
    /// </summary>
    private double _total;
    private int _count;

    public ReportsPosPage(MainWindow main)
    {
        _main = main;
        InitializeComponent();
        RangeBar.Title = "الكاشير والفروع";
        RangeBar.BuildDoc = Doc;
        // The returned task is discarded, so the event handler does not wait for rendering to
        // finish.
        RangeBar.RangeLoaded += () => _ = RenderAsync();
        Loaded += async (_, _) =>
        {
            await RangeBar.EnsureLoadedAsync();
            await RenderAsync();
        };
    }

    private async Task RenderAsync()
    {
        // Non-master employees see only the denial text: both cards are hidden, nothing is fetched
        // and the KPI texts stay as they were.
        if (!ServiceHost.Employee.IsMaster)
        {
            DeniedText.Visibility = Visibility.Visible;
            BranchCard.Visibility = EmployeeCard.Visibility = Visibility.Collapsed;
            return;
        }

        var r = ServiceHost.Reports;
        var storeId = ServiceHost.License.GetLocalInfo()?.StoreId ?? "";
        // Without a store id no request is sent and the page is left unchanged.
        if (string.IsNullOrEmpty(storeId)) return;

        // If the report service has no loaded range, the request covers the last 30 days up to
        // now. Both bounds are sent as UTC round-trip ("o") strings.
        var from = (r.IsLoaded ? r.From : DateTime.Now.AddDays(-30)).ToUniversalTime().ToString("o");
        var to = (r.IsLoaded ? r.To : DateTime.Now).ToUniversalTime().ToString("o");

        try
        {
            var (ok, json) = await ServiceHost.License.GetPosReportAsync(storeId, from, to);
            // The response counts as failed when the call fails, the body is null, or "ok" is
            // missing, null or false.
            if (!ok || json == null || (json["ok"]?.GetValue<bool?>() ?? false) == false)
            {
                // After a successful call the server's own message is preferred, with a generic
                // fallback. A failed call gets a connectivity message. In both cases the KPIs keep
                // their old text.
                var msg = ok ? (json?["message"]?.ToString() ?? "ردّ الخادم غير متوقّع. حاول مرة أخرى.")
                             : "تعذّر الوصول لخادم MT، تأكّد من الاتصال بالإنترنت ثم اضغط تحديث.";
                BranchCard.Title = "المبيعات حسب الفرع";
                BranchCard.ShowEmpty(msg);
                EmployeeCard.Title = "المبيعات حسب الموظف";
                EmployeeCard.ShowEmpty(msg);
                return;
            }

            double total = 0;
            int count = 0;
            // Each field is parsed on its own. A value of the wrong type throws and leaves 0, so a
            // bad count only turns the average into a dash.
            try { total = json["total"]?.GetValue<double>() ?? 0; } catch { }
            try { count = json["count"]?.GetValue<int>() ?? 0; } catch { }

            var cur = r.IsLoaded ? r.Currency : "SAR";
            KpiTotal.Text = $"{total:0.##} {cur}";
            KpiCount.Text = count.ToString();
            // For example, total 150 and count 4 give "37.5 SAR". A count of 0 shows a dash
            // instead of dividing.
            KpiAvg.Text = count > 0 ? $"{(total / count):0.##} {cur}" : "—";

            _total = total; _count = count;
            _branches = Read(json, "byBranch");
            // Unnamed employee entries get their own fallback label instead of the dash used for
            // branches.
            _employees = Read(json, "byEmployee", "المدير");

            BranchCard.Title = "المبيعات حسب الفرع";
            BranchCard.Show(_branches, cur, true, true, 8);
            EmployeeCard.Title = "المبيعات حسب الموظف";
            EmployeeCard.Show(_employees, cur, true, true, 8);
        }
        catch (Exception ex)
        {
            // Any exception clears the KPIs and shows its message in both cards. The cached fields
            // keep their earlier values.
            BranchCard.ShowEmpty("تعذّر الجلب: " + ex.Message);
            EmployeeCard.ShowEmpty("تعذّر الجلب: " + ex.Message);
            KpiTotal.Text = KpiCount.Text = KpiAvg.Text = "—";
        }
    }

    private List<Dim> _branches = new(), _employees = new();

    /// <summary>
    /// A missing or non-array property yields an empty list. A null element still adds a row: it
    /// gets the fallback name, and values that are missing or unparseable become 0.
    /// </summary>
    private static List<Dim> Read(JsonObject json, string prop, string emptyLabel = "—")
    {
        var list = new List<Dim>();
        if (json[prop] is not JsonArray arr) return list;
        foreach (var n in arr)
        {
            var name = n?["name"]?.ToString();
            if (string.IsNullOrWhiteSpace(name)) name = emptyLabel;
            double val = 0; int cnt = 0;
            try { val = n?["total"]?.GetValue<double>() ?? 0; } catch { }
            try { cnt = n?["count"]?.GetValue<int>() ?? 0; } catch { }
            list.Add(new Dim(name, val, cnt));
        }
        return list;
    }

    // ── التصدير ─────────────────────────────────────────────────

    private ReportDoc Doc()
    {
        var r = ServiceHost.Reports;
        var cur = r.IsLoaded ? r.Currency : "SAR";

        var kpis = new List<ReportKpi>
        {
            new("إجمالي مبيعات الكاشير", $"{_total:#,##0.00} {cur}"),
            new("عدد البيعات", $"{_count:#,##0}"),
            new("متوسط البيعة", _count > 0 ? $"{(_total / _count):#,##0.00} {cur}" : "—"),
        };

        // Both sections share these columns and differ only in the first header. Averages are
        // excluded from totals because summing them is meaningless.
        ReportCol[] cols(string first) => new[]
        {
            new ReportCol(first, ColKind.Text, Total: false),
            new ReportCol("الإجمالي", ColKind.Money, Total: true),
            new ReportCol("عدد البيعات", ColKind.Number, Total: true),
            new ReportCol("متوسط البيعة", ColKind.Money, Total: false),
        };
        // Count is cast to double to fit a numeric cell. For example, value 90 and count 3 give an
        // average of 30. A count of 0 gives 0.
        static List<ReportRow> rows(IEnumerable<Dim> src) =>
            src.Select(x => new ReportRow(x.Name, x.Value, (double)x.Count,
                x.Count > 0 ? (x.Value / x.Count) : 0.0)).ToList();

        var sections = new List<ReportSection>
        {
            new("المبيعات حسب الفرع", cols("الفرع"), rows(_branches)),
            new("المبيعات حسب الموظف", cols("الموظف"), rows(_employees)),
        };

        return new ReportDoc(
            "تقرير الكاشير والفروع",
            $"من {r.From:yyyy-MM-dd} حتى {r.To:yyyy-MM-dd}",
            kpis, sections) { Currency = cur };
    }
}
