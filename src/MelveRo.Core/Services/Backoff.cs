namespace MelveRo.Core.Services;

/// <summary>
/// جدولة إعادة المحاولة بتصاعد مع عشوائية (Jitter):
/// كل جهاز يتأخر مختلفاً فلا تنقر آلاف الأجهزة السيرفر في اللحظة نفسها (Thundering herd).
/// </summary>
internal static class Backoff
{
    internal const double MaxSeconds = 30;
    internal const double FirstSeconds = 2.5;

    /// <summary>
    /// الانتظار لمحاولة رقم <paramref name="attempt"/> (يبدأ من 1): 2.5 ثم يتضاعف حتى 30 ثانية،
    /// مع إضافة عشوائية حتى 30% فوق التأخير الأساسي.
    /// </summary>
    internal static TimeSpan For(int attempt)
    {
        var step = Math.Max(0, attempt - 1);
        // The exponent is capped at 4 so Pow stays small: 2.5, 5, 10, 20, then 2.5 × 16 = 40
        // clamped to 30. Attempt 0 or below behaves like attempt 1.
        var basic = Math.Min(MaxSeconds, FirstSeconds * Math.Pow(2, Math.Min(step, 4)));
        // Jitter adds up to 30%, so the longest wait is 30 × 1.3 = 39 seconds.
        var jitter = Random.Shared.NextDouble() * 0.30 * basic;
        return TimeSpan.FromSeconds(basic + jitter);
    }
}
