using System.ComponentModel;
using MelveRo.Core.Services.Reports;

namespace MelveRo.Core.Models;

/// <summary>صف طلب في القائمة. الحالة تتغيّر مكانها بعد تعديلها فتبلّغ الواجهة.</summary>
public sealed class OrderListItem : INotifyPropertyChanged
{
    private long _statusId;
    private string _statusName = "";
    private string _statusSlug = "";

    public long Id { get; set; }
    public long ReferenceId { get; set; }
    public long StatusId { get => _statusId; set { _statusId = value; Changed(nameof(StatusId)); } }
    public string StatusName { get => _statusName; set { _statusName = value; Changed(nameof(StatusName)); } }
    public string StatusSlug { get => _statusSlug; set { _statusSlug = value; Changed(nameof(StatusSlug)); Changed(nameof(StatusDotBrush)); } }
    public double TotalAmount { get; set; }
    public string Currency { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string Mobile { get; set; } = "";
    public string DateText { get; set; } = "";
    public string PaymentMethod { get; set; } = "";
    public string PaymentLabel { get; set; } = "";
    public int ItemsCount { get; set; }
    public bool CanChangeStatus { get; set; }

    public string TotalText => $"{TotalAmount:0.##} {Currency}".Trim();
    public string RefText => $"#{ReferenceId}";

    /// <summary>لون نقطة الحالة حسب نوعها.</summary>
    public string StatusDotBrush => StatusSlug switch
    {
        "completed" or "delivered" => "#22C55E",
        "canceled" or "cancelled" or "restored" or "refunded" => "#EF4444",
        "in_progress" or "shipped" or "delivering" or "ready" or "preparing" or "indelivery" => "#3B82F6",
        _ => "#F59E0B",
    };

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>تفاصيل طلب كاملة.</summary>
public sealed class OrderDetail
{
    public long Id { get; set; }
    public long ReferenceId { get; set; }
    public string DateText { get; set; } = "";
    public string StatusName { get; set; } = "";
    public string PaymentMethod { get; set; } = "";
    public string PaymentArabic => ReportsData.PaymentLabel(PaymentMethod);
    public string CustomerName { get; set; } = "";
    public string Mobile { get; set; } = "";
    public string Currency { get; set; } = "";
    public double SubTotal { get; set; }
    public double Shipping { get; set; }
    public double Fees { get; set; }
    public string FeesLabel { get; set; } = "الطوابع";
    public double Total { get; set; }
    public string ReceiptImage { get; set; } = "";
    public string Address { get; set; } = "";
    public List<OrderLine> Items { get; } = new();
}

public sealed class OrderLine
{
    public string Name { get; set; } = "";
    public double Quantity { get; set; }
    public double Price { get; set; }
}

public sealed record OrderStatus(long Id, string Name, string Slug);

/// <summary>شحنة.</summary>
public sealed class Shipment
{
    public string Id { get; set; } = "";
    public string ShippingNumber { get; set; } = "";
    public string TrackingNumber { get; set; } = "";
    public string TrackingUrl { get; set; } = "";
    public string Status { get; set; } = "";
    public string StatusText { get; set; } = "";
    public string CourierName { get; set; } = "";
    public string Type { get; set; } = "";
    public string PaymentMethod { get; set; } = "";
    public bool IsInternational { get; set; }
    public double Cost { get; set; }
    public string Currency { get; set; } = "";
    public string ShipFrom { get; set; } = "";
    public string ShipTo { get; set; } = "";
    public int PackagesCount { get; set; }

    public bool HasTrackingUrl => !string.IsNullOrWhiteSpace(TrackingUrl);
    public bool IsReturn => Type == "return" || Status == "returned";
    public bool IsClosed => Status is "delivered" or "cancelled" or "canceled" or "returned";
}

/// <summary>عملية دفع.</summary>
public sealed class PaymentTransaction
{
    public long Id { get; set; }
    public long OrderId { get; set; }
    public long ReferenceId { get; set; }
    public double Amount { get; set; }
    public string Currency { get; set; } = "";
    public string StatusSlug { get; set; } = "";
    public string StatusName { get; set; } = "";
    public string PaymentMethod { get; set; } = "";
    public string PaymentSlug { get; set; } = "";
    public string CardBrand { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string CreatedAtText { get; set; } = "";

    public bool IsPaid => StatusSlug is "paid" or "captured" or "completed";
    public bool IsRefund => StatusSlug is "refunded" or "refund" or "partially_refunded";
    public bool IsPending => StatusSlug is "pending" or "authorized" or "in_progress";
    public bool IsCanceled => StatusSlug is "canceled" or "cancelled" or "failed" or "voided";
    public string MethodText => PaymentMethod.Length > 0 ? PaymentMethod : PaymentSlug;
}
