/*
 * Counts how much of each plan-limited feature has been used, keyed by feature name without regard
 * to case. Counts are cached in memory and stored in a file encrypted for the current user with
 * extra entropy. Bind sets the store and drops the cache. Load then reads the file once and
 * ignores counts saved for any other store. Reserve trims a request to what remains and explains
 * the cut, and Add records use.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace MelveRo.Core.Services.Auth;

/// <summary>
/// كم استُخدم من خاصيّة مقيّدة في النسخة التجريبيّة.
/// العدّاد مرتبط بالمتجر ومحفوظ مشفّرًا لحساب المستخدم الحالي.
/// </summary>
public sealed class TrialUsage
{
    // الإنتروبيا الإضافيّة لتشفير ملف العدّاد.
    private static byte[] Entropy => ServiceHost.Profile.TrialEntropy;

    // العدّاد مربوط بالمتجر — يُغذّى من `Bind` عند الدخول.
    private string _storeId = "";

    // نسخ مؤقّت للذاكرة — القراءة تتكرّر عند كل فتح لوحة.
    private Dictionary<string, int>? _cache;

    public TrialUsage()
    {
        _filePath = AppPaths.File("trial-usage.dat");
    }

    private readonly string _filePath;

    public void Bind(string storeId)
    {
        // A null store id becomes empty so the equality check in Load still works.
        _storeId = storeId ?? "";
        // Dropping the cache makes the next read reload the file and check it against the new
        // store.
        _cache = null;
    }

    public int Used(string feature)
    {
        return Load().TryGetValue(feature, out int count) ? count : 0;
    }

    public int? Remaining(string feature)
    {
        int? limit = ServiceHost.Plan.Limit(feature);
        // Null means no limit. Otherwise the result is clamped at zero, e.g. limit 10 with 12 used
        // gives 0, not -2.
        return limit == null ? null : Math.Max(0, limit.Value - Used(feature));
    }

    /// <summary>
    /// يحسب كم من العدد المطلوب يُنفَّذ فعلًا، ويقول للمستخدم الحقيقة — دون حذف
    /// أي شيء ودون تزوير نتيجة.
    /// </summary>
    public int Reserve(string feature, int requested, out string message)
    {
        message = "";
        int? remaining = Remaining(feature);
        if (remaining == null || requested <= remaining.Value)
        {
            return requested;
        }

        int limit = ServiceHost.Plan.Limit(feature) ?? 0;
        string label = PlanFeature.Label(feature);
        // Example: limit 10, used 7, requested 5 gives remaining 3, so the message asks to
        // continue and 3 is returned. With nothing left, 0 is returned.
        message = remaining.Value == 0
            ? $"خلص سقف «{label}» في النسخة التجريبية ({limit}).\n\n"
              + $"اشترك في التطبيق من متجرك في {AppText.Platform} لفتح الاستخدام الكامل."
            : $"النسخة التجريبية تسمح بـ {limit} في «{label}»، ومتبقّي لك {remaining.Value} فقط.\n\n"
              + $"هيتم تنفيذ {remaining.Value} من أصل {requested}. تكمل؟";
        return remaining.Value;
    }

    public void Add(string feature, int count)
    {
        // Non-positive counts and unlimited features are never stored.
        if (count <= 0 || !ServiceHost.Plan.IsLimited(feature))
        {
            return;
        }

        var counts = Load();
        counts[feature] = Used(feature) + count;
        Save(counts);
    }

    /// <summary>
    /// يُفرغ العدّاد وملفّه على القرص.
    /// </summary>
    public void Clear()
    {
        // An empty cache, not null, stops later reads from reloading the file even if deletion
        // fails.
        _cache = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(_filePath))
            {
                File.Delete(_filePath);
            }
        }
        catch
        {
            // Ignore trial cleanup failures.
        }
    }

    private Dictionary<string, int> Load()
    {
        if (_cache != null)
        {
            return _cache;
        }

        _cache = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(_filePath))
            {
                // A file that fails to decrypt or parse ends in the catch, leaving empty counts.
                byte[] data = ProtectedData.Unprotect(File.ReadAllBytes(_filePath), Entropy, DataProtectionScope.CurrentUser);
                Stored? stored = JsonSerializer.Deserialize<Stored>(data);
                if (stored != null && stored.StoreId == _storeId && stored.Counts != null)
                {
                    // The dictionary is rebuilt because deserialization does not keep the
                    // case-insensitive comparer.
                    _cache = new Dictionary<string, int>(stored.Counts, StringComparer.OrdinalIgnoreCase);
                }
            }
        }
        catch
        {
            // Ignore corrupt trial usage file.
        }
        return _cache;
    }

    private void Save(Dictionary<string, int> counts)
    {
        // The cache is updated first, so the counts hold for this session even if writing fails.
        _cache = counts;
        try
        {
            var stored = new Stored(_storeId, counts);
            byte[] data = JsonSerializer.SerializeToUtf8Bytes(stored);
            File.WriteAllBytes(_filePath, ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception exception)
        {
            Logger.Log($"تعذّر حفظ عدّاد التجربة: {exception.Message}");
        }
    }

    private sealed record Stored(string StoreId, Dictionary<string, int> Counts);
}
