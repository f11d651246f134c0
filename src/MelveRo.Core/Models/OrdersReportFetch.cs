using System.Collections.Generic;

namespace MelveRo.Core.Models;

/// <summary>
/// Kết quả fetch toàn bộ đơn cho một khoảng ngày: rows tổng hợp
/// mọi page + flag truncated khi kết quả bị cắt bớt.
/// </summary>
public sealed record OrdersReportFetch(
    List<OrderReportRow> Rows,
    bool Truncated);

/// <summary>
/// Chi nhánh của shop.
/// </summary>
public sealed record BranchInfo(EntityId Id, string Name, bool IsDefault);

/// <summary>
/// Tóm tắt khách hàng — chỉ Id + Name + Mobile.
/// </summary>
public sealed record CustomerBrief(long Id, string Name, string Mobile);

/// <summary>
/// Một dòng sản phẩm gửi lên POS để tạo đơn hàng mới.
/// </summary>
public sealed record PosOrderLine(
    EntityId ProductId,
    double Quantity,
    IReadOnlyList<(EntityId AttributeId, EntityId ChoiceId)>? Options = null,
    string Sku = "");
