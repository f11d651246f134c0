using System;
using System.Collections.Generic;

namespace MelveRo.Core.Models;

/// <summary>
/// Một dòng đơn hàng đã chuẩn hoá cho báo cáo.
///
/// Row này giữ từng đơn riêng để hỗ trợ tổng hợp theo bất kỳ
/// chiều nào — trạng thái, thanh toán, SKU, khách, chi nhánh.
///
/// <para>
/// <c>Items</c> là list (sku, qty) của đơn — để tổng hợp
/// "Top SKU" + "Số mặt hàng bán".
/// </para>
/// </summary>
public sealed record OrderReportRow(
    double Total,
    string Currency,
    string StatusName,
    DateTime Date,
    List<(string Name, double Qty)> Items,
    string PaymentMethod,
    string City,
    string Customer,
    string Branch = "",
    string CustomerId = "",
    string StatusSlug = "",
    string PaymentLabel = "");
