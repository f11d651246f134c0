namespace MelveRo.Core.Services.Pos;

/// <summary>بيانات إيصال الكاشير.</summary>
public sealed class ReceiptData
{
    public string StoreName { get; set; } = "";
    public string DateText { get; set; } = "";
    public long ReferenceId { get; set; }
    public string CustomerName { get; set; } = "";
    public string Currency { get; set; } = "";
    public double Subtotal { get; set; }
    public double Discount { get; set; }
    public double Shipping { get; set; }
    public double Tax { get; set; }
    public double TaxPercent { get; set; }
    public bool TaxIncluded { get; set; }
    public double Total { get; set; }
    /// <summary>المبالغ من رد المنصّة (لا تقدير محلي).</summary>
    public bool AmountsFromSalla { get; set; }
    public string TaxNumber { get; set; } = "";
    public string CouponCode { get; set; } = "";
    public List<ReceiptLine> Lines { get; set; } = new();

    /// <summary>منشأة ضريبية: فيه ضريبة على الفاتورة.</summary>
    public bool HasTax => Tax > 0.0001;
}

public sealed class ReceiptLine
{
    public string Name { get; set; } = "";
    public int Quantity { get; set; }
    public double UnitPrice { get; set; }
    public double LineTotal => UnitPrice * Quantity;
}

/// <summary>سطور المجاميع في الإيصال؛ الخصم بالسالب، والإجمالي عريض.</summary>
public static class ReceiptTotals
{
    public sealed record Row(string Label, double Amount, bool IsBold);

    public static IEnumerable<Row> Build(ReceiptData r)
    {
        yield return new Row("المجموع", r.Subtotal, false);
        if (r.Discount > 0.0001)
            yield return new Row(r.CouponCode.Length > 0 ? $"الخصم ({r.CouponCode})" : "الخصم", -r.Discount, false);
        if (r.Shipping > 0.0001)
            yield return new Row("الشحن", r.Shipping, false);
        if (r.HasTax)
        {
            var pct = r.TaxPercent > 0 ? $" {r.TaxPercent:0.##}%" : "";
            yield return new Row(r.TaxIncluded ? $"منها ضريبة القيمة المضافة{pct}" : $"ضريبة القيمة المضافة{pct}", r.Tax, false);
        }
        yield return new Row("الإجمالي", r.Total, true);
    }
}
