using MelveRo.Core.Abstractions;
using MelveRo.Core.Models;

namespace MelveRo.Core.Services.Reports;

public sealed record Dim(string Name, double Value, int Count);
public sealed record DayPoint(DateTime Day, double Revenue, int Orders);

public sealed class ReportsData
{
    private readonly IStoreApi _api;
    private List<OrderReportRow> _rows = new();      // selected range
    private List<OrderReportRow> _prevRows = new();  // previous equal range
    public int DaysLabel { get; private set; } = 30;
    public string Currency { get; private set; } = "SAR";

    public event Action? Changed;
    public bool IsLoaded { get; private set; } = false;
    public bool IsLoading { get; private set; } = false;

    public DateTime From { get; private set; }
    public DateTime To { get; private set; }

    /// True when the requested `from` was older than the tier's history cap and
    /// therefore had to be trimmed.
    public bool IsRangeTrimmed { get; private set; } = false;

    /// True when the underlying fetch hit its record ceiling and stopped early:
    /// aggregates below are computed over PARTIAL data. Must be surfaced on screen.
    public bool IsTruncated { get; private set; } = false;

    public ReportsData(IStoreApi api) => _api = api;

    public async Task LoadAsync(DateTime from, DateTime to, int daysLabel,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        IsLoading = true;
        try
        {
            // Never request data older than the plan's history cap —
            // the server would only reject it. Surface that as a trim notice.
            var cap = ServiceHost.Plan.EarliestReportDate();
            if (cap is { } earliest && from < earliest)
            {
                from = earliest;
                IsRangeTrimmed = true;
            }
            else
            {
                IsRangeTrimmed = false;
            }

            From = from; To = to; DaysLabel = daysLabel;
            // Inclusive day count of the selected range, e.g. the 1st to the 30th gives 29 + 1 =
            // 30. The floor of 1 still yields a one-day comparison window when to falls before
            // from.
            int span = Math.Max(1, (int)Math.Ceiling((to.Date - from.Date).TotalDays) + 1);
            // The comparison window has the same length and ends exactly where the selected range
            // starts, so a trimmed from also shifts it.
            DateTime prevFrom = from.AddDays(-span);

            // A single fetch starting at prevFrom feeds both windows. Nothing older than prevFrom
            // is requested.
            var fetch = await _api.FetchOrdersForReportAsync(prevFrom, 200, progress, ct);
            IsTruncated = fetch.Truncated;
            var all = fetch.Rows.Where(r => !IsCanceled(r.StatusSlug, r.StatusName)).ToList();

            _rows = all.Where(r => r.Date >= from && r.Date <= to).ToList();
            // The upper bound is exclusive, so a row dated exactly at from counts only in the
            // current range.
            _prevRows = all.Where(r => r.Date >= prevFrom && r.Date < from).ToList();

            // Falls back to the previous window's currency, then the default, when the current
            // range is empty.
            Currency = _rows.FirstOrDefault()?.Currency ?? _prevRows.FirstOrDefault()?.Currency ?? "SAR";
            IsLoaded = true;
        }
        finally
        {
            IsLoading = false;
        }
        // Raised only after a completed load. On failure the exception propagates without
        // notifying, though IsLoading is still reset.
        Changed?.Invoke();
    }

    // Orders actually stopped — they never contributed revenue, so every report
    // (totals, charts, top products, segments) excludes them.
    internal static bool IsCanceled(string slug, string name)
    {
        var s = (slug ?? "").ToLowerInvariant();
        if (s == "canceled" || s == "cancelled") return true;
        return (name ?? "").Trim() is "ملغي" or "ملغى";
    }

    // Sales KPIs = all non-canceled orders.

    public int Orders => _rows.Count;
    public double Revenue => _rows.Sum(r => r.Total);
    public double AvgOrder => Orders > 0 ? Revenue / Orders : 0;
    public int PrevOrders => _prevRows.Count;
    public double PrevRevenue => _prevRows.Sum(r => r.Total);
    public double PrevAvgOrder => PrevOrders > 0 ? PrevRevenue / PrevOrders : 0;
    /// <summary>
    /// Percent change, e.g. now 150 and prev 100 give 50. Null whenever prev is zero or negative,
    /// instead of dividing by zero.
    /// </summary>
    public static double? Delta(double now, double prev) => prev > 0 ? (now - prev) / prev * 100.0 : null;
    public double ItemsSold => _rows.Sum(r => r.Items.Sum(i => (double)i.Qty));

    public IReadOnlyList<OrderReportRow> Rows => _rows;
    public IReadOnlyList<OrderReportRow> PrevRows => _prevRows;

    // ---- aggregations over the selected range ----

    public List<DayPoint> Daily()
    {
        var by = _rows.GroupBy(r => r.Date.Date)
            .ToDictionary(g => g.Key, g => (Rev: g.Sum(x => x.Total), N: g.Count()));
        var days = new List<DayPoint>();
        // One point per calendar day from From to To inclusive, zero-filled, so charts have no
        // gaps.
        for (var d = From.Date; d <= To.Date; d = d.AddDays(1))
            days.Add(by.TryGetValue(d, out var v) ? new DayPoint(d, v.Rev, v.N) : new DayPoint(d, 0, 0));
        return days;
    }

    public List<Dim> ByStatus() => Group(_rows, r => string.IsNullOrWhiteSpace(r.StatusName) ? "—" : r.StatusName);

    public List<Dim> ByPayment() => Group(_rows,
        r => string.IsNullOrWhiteSpace(r.PaymentLabel) ? PaymentLabel(r.PaymentMethod) : r.PaymentLabel.Trim());

    public List<Dim> ByCity() => Group(_rows.Where(r => !string.IsNullOrWhiteSpace(r.City)),
        r => r.City.Trim());

    /// Registered customers are reliable; the name fallback covers most guest
    /// checkouts but can merge two distinct people who share a display name.
    public List<Dim> ByCustomer() => _rows.Where(r => !string.IsNullOrWhiteSpace(r.Customer) && r.Customer != "—")
        .GroupBy(CustomerKey)
        .Select(g => new Dim(g.First().Customer.Trim(), g.Sum(x => x.Total), g.Count()))
        .OrderByDescending(d => d.Value).ToList();

    /// <summary>
    /// The prefixes stop a customer id from colliding with a guest name that has the same text.
    /// </summary>
    private static string CustomerKey(OrderReportRow r) =>
        !string.IsNullOrWhiteSpace(r.CustomerId) ? "id:" + r.CustomerId : "n:" + r.Customer.Trim();

    public List<Dim> TopProductsByQty() =>
        _rows.SelectMany(r => r.Items).Where(i => !string.IsNullOrWhiteSpace(i.Name))
            .GroupBy(i => i.Name)
            .Select(g => new Dim(g.Key, g.Sum(x => x.Qty), g.Count()))
            .OrderByDescending(d => d.Value).ToList();

    public (DayPoint? Best, DayPoint? Worst) BestWorstDay()
    {
        // Days without orders are dropped so an empty day is never reported as the worst.
        var d = Daily().Where(x => x.Orders > 0).ToList();
        if (d.Count == 0) return (null, null);
        return (d.MaxBy(x => x.Revenue), d.MinBy(x => x.Revenue));
    }

    public List<Dim> ByWeekday()
    {
        var names = new[] { "الأحد", "الاثنين", "الثلاثاء", "الأربعاء", "الخميس", "الجمعة", "السبت" };
        // DayOfWeek is 0 for Sunday, which matches the order of names.
        return _rows.GroupBy(r => (int)r.Date.DayOfWeek)
            .Select(g => new Dim(names[g.Key], g.Sum(x => x.Total), g.Count()))
            .OrderByDescending(d => d.Value).ToList();
    }

    public (int repeat, int oneTime) CustomerLoyalty()
    {
        var keys = _rows.Where(r => !string.IsNullOrWhiteSpace(r.Customer) && r.Customer != "—")
            .GroupBy(CustomerKey).ToList();
        // A customer counts as repeat only with two or more orders inside the selected range.
        return (keys.Count(g => g.Count() > 1), keys.Count(g => g.Count() == 1));
    }

    private static List<Dim> Group(IEnumerable<OrderReportRow> src, Func<OrderReportRow, string> key)
    {
        return src.GroupBy(key)
            .Select(g => new Dim(g.Key, g.Sum(x => x.Total), g.Count()))
            .OrderByDescending(d => d.Value).ToList();
    }

    // Never surface a raw slug; callers fall back to this only when the order
    // has no payment label of its own.
    public static string PaymentLabel(string? m) => (m ?? "").ToLowerInvariant() switch
    {
        "cod" or "cash_on_delivery" => "الدفع عند الاستلام",
        "bank" or "bank_transfer" => "تحويل بنكي",
        "mada" => "مدى",
        "card" or "credit_card" => "بطاقة ائتمان",
        "apple_pay" => "Apple Pay",
        "stc_pay" or "stcpay" => "STC Pay",
        "tabby" => "تابي",
        "tamara" => "تمارا",
        "" => "غير محدّد",
        _ => m ?? "غير محدّد"
    };
}
