using System.Text.Json;
using MelveRo.Core.Models;

namespace MelveRo.Core.Services.Import;

/// <summary>منتج اتنقل: رقمه في المتجر ورابطه في المصدر.</summary>
public sealed class ImportedProduct
{
    public string StoreId { get; set; } = "";
    public string SourceUrl { get; set; } = "";
}

/// <summary>موقع اتنقل منه: خريطة المنتجات والأقسام وخيارات المزامنة.</summary>
public sealed class ImportedSite
{
    public string Source { get; set; } = "";
    public string Name { get; set; } = "";
    public string Platform { get; set; } = "";
    /// <summary>مفتاح المنتج في المصدر ← المنتج في المتجر.</summary>
    public Dictionary<string, ImportedProduct> ProductMap { get; set; } = new();
    /// <summary>رقم قسم المصدر ← رقم القسم في المتجر.</summary>
    public Dictionary<string, long> CategoryMap { get; set; } = new();
    /// <summary>القسم الرئيسي اللي شايل أقسام الموقع (0 = مفيش).</summary>
    public long SallaParentCategoryId { get; set; }
    public List<string> Categories { get; set; } = new();
    public ImportOptions? SyncOptions { get; set; }
    public bool AutoSyncEnabled { get; set; }
    public int AutoSyncIntervalHours { get; set; }
    /// <summary>آخر مزامنة تلقائية ناجحة.</summary>
    public DateTime? LastSyncedAt { get; set; }
}

/// <summary>سجل المواقع اللي اتنقل منها، محفوظ JSON في مجلد البرنامج.</summary>
public sealed class ImportRegistry
{
    private readonly string _path = AppPaths.File("import-registry.json");
    private readonly object _gate = new();

    public ImportRegistry()
    {
        try
        {
            if (File.Exists(_path))
                Sites = JsonSerializer.Deserialize<List<ImportedSite>>(File.ReadAllText(_path)) ?? new();
        }
        catch (Exception ex)
        {
            Logger.Log("تعذّر قراءة سجل الاستيراد: " + ex.Message);
            // نسخة من الملف قبل ما أي حفظ يكتب فوقه (تترجع من «استيراد السجل»).
            try { File.Copy(_path, _path + ".bad", overwrite: true); } catch { }
        }
    }

    public List<ImportedSite> Sites { get; } = new();

    public ImportedSite? Find(string source)
        => Sites.FirstOrDefault(s => string.Equals(s.Source, Key(source), StringComparison.OrdinalIgnoreCase));

    /// <summary>الموقع المسجّل أو سجل جديد له.</summary>
    public ImportedSite GetOrAdd(string source, string name, string platform)
    {
        lock (_gate)
        {
            var site = Find(source);
            if (site != null) return site;
            site = new ImportedSite { Source = Key(source), Name = name, Platform = platform };
            Sites.Add(site);
            return site;
        }
    }

    public void Save()
    {
        lock (_gate) Write(_path);
    }

    public void Remove(string source)
    {
        lock (_gate) Sites.RemoveAll(s => string.Equals(s.Source, Key(source), StringComparison.OrdinalIgnoreCase));
        Save();
    }

    public void ExportTo(string path)
    {
        lock (_gate) Write(path);
    }

    /// <summary>يدمج مواقع من ملف؛ الموجود بنفس الرابط يبقى. يرجع عدد المضاف.</summary>
    public int ImportFrom(string path)
    {
        var incoming = JsonSerializer.Deserialize<List<ImportedSite>>(File.ReadAllText(path)) ?? new();
        int added = 0;
        lock (_gate)
            foreach (var s in incoming.Where(s => !string.IsNullOrWhiteSpace(s.Source)))
                if (Find(s.Source) == null) { Sites.Add(s); added++; }
        Save();
        return added;
    }

    /// <summary>رقم المنتج في المتجر ← رابطه في المصدر (للمنتجات اللي ليها رابط).</summary>
    public Dictionary<EntityId, string> BuildSourceUrlMap()
    {
        var map = new Dictionary<EntityId, string>();
        lock (_gate)
            foreach (var p in Sites.SelectMany(s => s.ProductMap.Values))
                if (!string.IsNullOrWhiteSpace(p.StoreId) && !string.IsNullOrWhiteSpace(p.SourceUrl))
                    map[new EntityId(p.StoreId)] = p.SourceUrl;
        return map;
    }

    private static string Key(string source) => (source ?? "").Trim().TrimEnd('/');

    private void Write(string path)
    {
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(Sites, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, path, overwrite: true);
    }
}
