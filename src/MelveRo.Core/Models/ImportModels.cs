namespace MelveRo.Core.Models;

/// <summary>منتج من الموقع المصدر.</summary>
public sealed class SourceProduct
{
    /// <summary>"sku:…" أو "id:…" — مفتاح المنتج الثابت في سجل الاستيراد.</summary>
    public string SourceKey { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string NameEn { get; set; } = "";
    public string DescEn { get; set; } = "";
    public string Sku { get; set; } = "";
    public string SourceUrl { get; set; } = "";
    public double Price { get; set; }
    public double? SalePrice { get; set; }
    public bool InStock { get; set; } = true;
    public List<string> ImageUrls { get; set; } = new();
    public List<long> CategoryIds { get; set; } = new();
    public bool IsVariable { get; set; }
    public List<SourceVariant> Variants { get; set; } = new();
    public List<(string Name, List<string> Values)> Options { get; set; } = new();
}

/// <summary>نسخة من منتج متغيّر في المصدر: قيمة لكل خيار.</summary>
public sealed class SourceVariant
{
    public Dictionary<string, string> Options { get; set; } = new();
    public double Price { get; set; }
    public string Sku { get; set; } = "";
    public bool InStock { get; set; } = true;
    public string? ImageUrl { get; set; }
}

/// <summary>نتيجة تحليل موقع مصدر.</summary>
public sealed class AnalyzedStore
{
    public string Url { get; set; } = "";
    public string Platform { get; set; } = "";
    public string Name { get; set; } = "";
    public List<SourceCategory> Categories { get; set; } = new();
    public int TotalProducts { get; set; }
}

/// <summary>تقدّم جلب المنتجات من المصدر (Translating = مرحلة جلب اللغة الثانية).</summary>
public sealed record FetchProgress(int FetchedCount, int Total = 0, bool Translating = false);

/// <summary>تقدّم الاستيراد للصفحة: Total = 0 يعني غير معروف.</summary>
public sealed record ImportProgress(int Done, int Total, string Message, bool IsError = false);

/// <summary>خيارات الاستيراد (وتُحفظ مع الموقع للمزامنة).</summary>
public sealed class ImportOptions
{
    public int DefaultQuantity { get; set; } = 100;
    public bool ImportDescription { get; set; } = true;
    public bool ImportImages { get; set; } = true;
    public bool UploadImagesAsFile { get; set; }
    public bool ImportVariants { get; set; } = true;
    public bool ImportSalePrice { get; set; } = true;
    public bool ImportSku { get; set; } = true;
    public bool RewriteName { get; set; }
    public bool RewriteDescription { get; set; }
    public string AiNotes { get; set; } = "";
    public double PriceMarkupPercent { get; set; }
    public double PriceMarkupFixed { get; set; }
    /// <summary>none | integer | ceil | ends99.</summary>
    public string PriceRounding { get; set; } = "none";
    public bool OnlyInStock { get; set; }
    public double? MinPrice { get; set; }
    public double? MaxPrice { get; set; }
    public string ExcludeKeyword { get; set; } = "";
    public string IncludeKeyword { get; set; } = "";
    public HashSet<string> IncludeSkus { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>المنتجات المختارة بالاسم (فاضي = الكل).</summary>
    public HashSet<string> IncludeSourceKeys { get; set; } = new(StringComparer.Ordinal);
    public bool DryRun { get; set; }
    public bool FetchSecondLang { get; set; }
    public bool UpdateExisting { get; set; }
    public bool ImportWithoutCategories { get; set; }
    public bool TopLevelCategories { get; set; }

    public bool UsesAi => RewriteName || RewriteDescription;

    /// <summary>نسخة للمزامنة المتكرّرة: بلا تجربة جافة ولا اختيار يدوي للمنتجات.</summary>
    public ImportOptions ForRecurringSync()
    {
        var copy = (ImportOptions)MemberwiseClone();
        copy.IncludeSkus = new HashSet<string>(IncludeSkus, StringComparer.OrdinalIgnoreCase);
        copy.IncludeSourceKeys = new HashSet<string>(StringComparer.Ordinal);
        copy.DryRun = false;
        return copy;
    }
}
