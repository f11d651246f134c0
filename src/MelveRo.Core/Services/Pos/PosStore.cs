using System.Text.Json;
using MelveRo.Core.Models;

namespace MelveRo.Core.Services.Pos;

/// <summary>إعدادات الكاشير لمتجر واحد.</summary>
public sealed class PosSettings
{
    public EntityId BranchId { get; set; }
    public string BranchName { get; set; } = "";
    public string Currency { get; set; } = "SAR";
    public long CompletedStatusId { get; set; }
    public string DialCode { get; set; } = "";
    public long WalkinCustomerId { get; set; }
    public string WalkinCustomerName { get; set; } = "";
    public bool MarkCompleted { get; set; } = true;
    public bool AutoPrintReceipt { get; set; }
    public bool OpenDrawer { get; set; }
    public string DrawerPrinter { get; set; } = "";
    /// <summary>رِجل الدرج في أمر ESC p (0 أو 1).</summary>
    public int DrawerPin { get; set; }
}

/// <summary>حصيلة يوم الكاشير.</summary>
public sealed class PosDayTally
{
    public string Date { get; set; } = "";
    public int Count { get; set; }
    public double Total { get; set; }
}

/// <summary>فاتورة محفوظة محليًا لحين رجوع الاتصال.</summary>
public sealed class PendingSale
{
    public string LocalId { get; set; } = "";
    public long CustomerId { get; set; }
    public string Currency { get; set; } = "";
    public string CreatedAtText { get; set; } = "";
    public double Total { get; set; }
    public string CouponCode { get; set; } = "";
    public List<PendingLine> Lines { get; set; } = new();
    public string BranchId { get; set; } = "";
    public string BranchName { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string EmployeeKey { get; set; } = "";
    public string EmployeeName { get; set; } = "";
    public string EmployeeRole { get; set; } = "";
    public int ItemsCount { get; set; }
    public int Attempts { get; set; }
    public string? LastError { get; set; }
}

public sealed class PendingLine
{
    public EntityId ProductId { get; set; }
    public string Sku { get; set; } = "";
    public string Name { get; set; } = "";
    public int Quantity { get; set; }
    public List<VariantSelection> Options { get; set; } = new();
}

/// <summary>
/// ملفات الكاشير لمتجر واحد (JSON تحت مجلد البرنامج): الإعدادات، كاش المنتجات ووقت تحديثه،
/// حصيلة اليوم، والفواتير المعلّقة.
/// </summary>
public sealed class PosStore
{
    private sealed class CatalogFile
    {
        public DateTime? UpdatedUtc { get; set; }
        public List<CachedProduct> Items { get; set; } = new();
    }

    private readonly object _gate = new();
    private readonly string _prefix;

    public PosStore(string storeId)
    {
        var safe = new string((storeId ?? "").Where(char.IsLetterOrDigit).ToArray());
        _prefix = "pos-" + (safe.Length > 0 ? safe : "default") + "-";
        CatalogUpdatedUtc = Read<CatalogFile>("catalog.json")?.UpdatedUtc;
    }

    /// <summary>وقت آخر تحميل كامل للمنتجات من المتجر.</summary>
    public DateTime? CatalogUpdatedUtc { get; private set; }

    public PosSettings LoadSettings() => Read<PosSettings>("settings.json") ?? new PosSettings();
    public void SaveSettings(PosSettings s) => Write("settings.json", s);

    public List<CachedProduct> LoadCatalog() => Read<CatalogFile>("catalog.json")?.Items ?? new();

    /// <summary>يحفظ الكاش؛ وقت التحديث يتغيّر مع التحميل الكامل فقط (ليس مع خصم المخزون المحلي).</summary>
    public void SaveCatalog(List<CachedProduct> items, bool fullRefresh = false)
    {
        if (fullRefresh) CatalogUpdatedUtc = DateTime.UtcNow;
        Write("catalog.json", new CatalogFile { UpdatedUtc = CatalogUpdatedUtc, Items = items });
    }

    public PosDayTally LoadToday() => Read<PosDayTally>("today.json") ?? new PosDayTally();
    public void SaveToday(PosDayTally t) => Write("today.json", t);

    public List<PendingSale> LoadPending() => Read<List<PendingSale>>("pending.json") ?? new();

    public void Enqueue(PendingSale sale) => UpdatePending(list => list.Add(sale));

    public void RemovePending(string localId) => UpdatePending(list => list.RemoveAll(x => x.LocalId == localId));

    public void MarkPendingFailed(string localId, string error) => UpdatePending(list =>
    {
        foreach (var s in list.Where(x => x.LocalId == localId))
        {
            s.Attempts++;
            s.LastError = error;
        }
    });

    private void UpdatePending(Action<List<PendingSale>> change)
    {
        lock (_gate)
        {
            var list = LoadPending();
            change(list);
            Write("pending.json", list);
        }
    }

    private T? Read<T>(string name) where T : class
    {
        var path = AppPaths.File(_prefix + name);
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : null;
        }
        catch (Exception ex)
        {
            Logger.Log($"كاشير: تعذّر قراءة {name}، {ex.Message}");
            // نسخة من الملف قبل ما أي حفظ يكتب فوقه (الفواتير المعلّقة مثلًا).
            try { File.Copy(path, path + ".bad", overwrite: true); } catch { }
            return null;
        }
    }

    private void Write<T>(string name, T value)
    {
        lock (_gate)
        {
            var path = AppPaths.File(_prefix + name);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(value));
            File.Move(tmp, path, overwrite: true);
        }
    }
}
