using System.ComponentModel;

namespace MelveRo.Core.Models;

/// <summary>صف منتج في القوائم.</summary>
public sealed class ProductListItem : INotifyPropertyChanged
{
    private bool _isSelected;

    public EntityId Id { get; set; }
    public string Name { get; set; } = "";
    public string Sku { get; set; } = "";
    public string Barcode { get; set; } = "";
    /// <summary>"sale" / "hidden" / "out".</summary>
    public string Status { get; set; } = "";
    public double Quantity { get; set; }
    public bool UnlimitedQuantity { get; set; }
    public double PriceAmount { get; set; }
    public double? SalePrice { get; set; }
    public string Currency { get; set; } = "";
    public string? ImageUrl { get; set; }
    public string Url { get; set; } = "";
    public List<ProductVariantValue> VariantValues { get; set; } = new();
    public bool HasVariants { get; set; }
    /// <summary>رابط المصدر لو المنتج مستورد من موقع آخر.</summary>
    public string? SourceUrl { get; set; }

    /// <summary>سعر التخفيض لو موجود، وإلا السعر الأساسي.</summary>
    public double EffectivePrice => SalePrice is > 0 ? SalePrice.Value : PriceAmount;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>قيمة خيار (لون/مقاس) ضمن منتج.</summary>
public sealed class ProductVariantValue
{
    public EntityId OptionId { get; set; }
    public EntityId ValueId { get; set; }
    public string Name { get; set; } = "";
}

/// <summary>اختيار قيمة لخيار واحد في نسخة منتج.</summary>
public sealed class VariantSelection
{
    public EntityId OptionId { get; set; }
    public EntityId ValueId { get; set; }
}

public sealed class ProductImage
{
    public EntityId Id { get; set; }
    public string Url { get; set; } = "";
    public bool Main { get; set; }
}

/// <summary>تفاصيل منتج كاملة للتعديل.</summary>
public sealed class ProductDetail
{
    public EntityId Id { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Subtitle { get; set; } = "";
    public double Price { get; set; }
    public string Currency { get; set; } = "";
    public double? SalePrice { get; set; }
    public double? CostPrice { get; set; }
    public double Quantity { get; set; }
    public bool UnlimitedQuantity { get; set; }
    public string Sku { get; set; } = "";
    public string Mpn { get; set; } = "";
    public string Gtin { get; set; } = "";
    public string Status { get; set; } = "";
    public string? MainImageUrl { get; set; }
    public List<ProductImage> Images { get; set; } = new();
    public double? Weight { get; set; }
    public string WeightType { get; set; } = "";
    public double? MaxQtyPerOrder { get; set; }
    public bool RequireShipping { get; set; }
    public string MetaTitle { get; set; } = "";
    public string MetaDescription { get; set; } = "";
    public string MetaUrl { get; set; } = "";
    public List<long> CategoryIds { get; set; } = new();
    public long? BrandId { get; set; }
    public List<long> TagIds { get; set; } = new();
}

/// <summary>عنصر قابل للاختيار في قائمة (قسم، وسم).</summary>
public sealed class SelectableItem
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public bool IsSelected { get; set; }
}
