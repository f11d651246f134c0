using System.ComponentModel;

namespace MelveRo.Core.Models;

/// <summary>صنف قابل للبيع في كاش الكاشير: منتج بسيط، أو نسخة واحدة من منتج بخيارات.</summary>
public sealed class CachedProduct
{
    public EntityId Id { get; set; }
    public string Name { get; set; } = "";
    public string Sku { get; set; } = "";
    public string Barcode { get; set; } = "";
    public double Price { get; set; }
    public string Currency { get; set; } = "";
    public double Quantity { get; set; }
    public bool Unlimited { get; set; }
    public string? ImageUrl { get; set; }
    public List<VariantSelection> Options { get; set; } = new();
    public EntityId VariantId { get; set; }
    public string VariantLabel { get; set; } = "";
}

/// <summary>سطر في سلة الكاشير أو قائمة المرتجع.</summary>
public sealed class CartItem : INotifyPropertyChanged
{
    private int _quantity = 1;
    private bool _isLastAdded;

    public EntityId ProductId { get; set; }
    public string Name { get; set; } = "";
    public string Sku { get; set; } = "";
    public string Currency { get; set; } = "";
    public double UnitPrice { get; set; }
    public string? ImageUrl { get; set; }
    public double Available { get; set; }
    public bool Unlimited { get; set; }
    public List<VariantSelection> Options { get; set; } = new();
    public EntityId VariantId { get; set; }

    /// <summary>الكمية؛ الأقل من 1 يرجع 1 (الحذف بزر الحذف).</summary>
    public int Quantity
    {
        get => _quantity;
        set
        {
            var q = Math.Max(1, value);
            if (q == _quantity) return;
            _quantity = q;
            Changed(nameof(Quantity));
            Changed(nameof(LineTotal));
            Changed(nameof(IsOverStock));
        }
    }

    public double LineTotal => UnitPrice * Quantity;

    public bool IsOverStock => !Unlimited && Quantity > Available;

    public bool IsLastAdded
    {
        get => _isLastAdded;
        set { if (_isLastAdded != value) { _isLastAdded = value; Changed(nameof(IsLastAdded)); } }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
