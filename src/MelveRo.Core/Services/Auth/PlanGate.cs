namespace MelveRo.Core.Services.Auth;

/// <summary>
/// Plan features whose usage can be capped by the license token's
/// "limits" object.
/// </summary>
public static class PlanFeature
{
    // Keys of the license token's limits object.
    public const string ImportProducts = "importProducts";
    public const string TranslateProducts = "translateProducts";
    public const string HealthFixes = "healthFixes";
    public const string ProductEdits = "productEdits";
    public const string PosInvoices = "posInvoices";
    public const string Employees = "employees";
    public const string Backups = "backups";
    public const string ReportDays = "reportDays";
    public const string Devices = "devices";

    /// <summary>
    /// Unknown feature keys get a generic label.
    /// </summary>
    public static string Label(string feature) => feature switch
    {
        ImportProducts => "استيراد المنتجات",
        TranslateProducts => "الترجمة بالذكاء الاصطناعي",
        HealthFixes => "إصلاح مشاكل المتجر",
        ProductEdits => "تعديل المنتجات",
        PosInvoices => "فواتير الكاشير",
        Employees => "إضافة الموظفين",
        Backups => "النسخ الاحتياطي",
        ReportDays => "مدى التقارير",
        Devices => "الأجهزة",
        _ => "هذه الميزة",
    };
}

/// <summary>
/// Limit keys are looked up case-insensitively, so "Devices" and "devices" name the same cap.
/// </summary>
public sealed class PlanGate
{
    // Missing key = no limit.
    private readonly Dictionary<string, int> _limits =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Current plan is the free trial.</summary>
    public bool IsTrial { get; private set; }

    /// <summary>The plan allows reading chats but not sending.</summary>
    public bool ChatReadOnly { get; private set; }

    public event Action? Changed;

    /// <summary>Re-read limits from the current license token (login,
    /// activation, revalidation). Fires Changed so open screens update.</summary>
    public void RefreshFromLicense()
    {
        var payload = ServiceHost.License.TokenPayload();
        Apply(payload);
        Changed?.Invoke();
    }

    /// <summary>Clears all limits and plan flags.</summary>
    public void Reset()
    {
        _limits.Clear();
        IsTrial = false;
        ChatReadOnly = false;
        Changed?.Invoke();
    }

    private void Apply(System.Text.Json.Nodes.JsonObject? payload)
    {
        // Clearing first means caps missing from the new token don't carry over from the previous
        // one.
        _limits.Clear();
        IsTrial = payload?["plan"]?.ToString() == "trial";
        ChatReadOnly = false;
        // With no payload, or no limits object, every feature is unlimited.
        if (payload?["limits"] is not System.Text.Json.Nodes.JsonObject limits) return;
        foreach (var kv in limits)
        {
            // null = unlimited.
            if (kv.Value is null) continue;
            // chatReadOnly is a plan flag, not a cap, and is kept out of the limits. Only a JSON
            // true sets it. False or any other kind leaves it off.
            if (kv.Key == "chatReadOnly")
            {
                ChatReadOnly = kv.Value.GetValueKind() == System.Text.Json.JsonValueKind.True;
                continue;
            }
            // Values that are not integers throw and are skipped. The key then stays absent, so
            // that feature counts as unlimited.
            try { _limits[kv.Key] = kv.Value.GetValue<int>(); } catch { /* ignored */ }
        }
    }

    /// <summary>Numeric cap for the plan, or null = unlimited.</summary>
    public int? Limit(string feature) =>
        _limits.TryGetValue(feature, out var v) ? v : null;

    public bool IsLimited(string feature) => _limits.ContainsKey(feature);

    /// <summary>Clamp a requested count to the plan's cap.</summary>
    public int Clamp(string feature, int requested)
    {
        var limit = Limit(feature);
        // A negative cap is treated as 0. With a cap of 3, a request of 10 gives 3. With a cap of
        // -1, a request of 5 gives 0.
        return limit is null ? requested : Math.Min(requested, Math.Max(0, limit.Value));
    }

    /// <summary>Allowed while currentCount is below the cap.
    /// False ⇒ message explains the plan.</summary>
    public bool Allows(string feature, int currentCount, out string message)
    {
        var limit = Limit(feature);
        // currentCount is the usage so far. With a cap of 3, counts 0–2 pass and 3 is refused. A
        // cap of 0 refuses every request.
        if (limit is null || currentCount < limit.Value) { message = ""; return true; }
        message = LimitMessage(feature, limit);
        return false;
    }

    /// <summary>
    /// With no limit passed and no cap set, the message shows 0.
    /// </summary>
    public string LimitMessage(string feature, int? limit = null) =>
        $"النسخة التجريبية تسمح بـ {limit ?? Limit(feature) ?? 0} في «{PlanFeature.Label(feature)}».\n\n" +
        $"اشترك في التطبيق من متجرك في {AppText.Platform} لفتح الاستخدام الكامل.";

    /// <summary>Earliest day reports may reach (null = unlimited).</summary>
    public DateTime? EarliestReportDate()
    {
        var days = Limit(PlanFeature.ReportDays);
        // With ReportDays 30, this gives midnight 30 days before today.
        return days is null ? null : DateTime.Today.AddDays(-days.Value);
    }
}
