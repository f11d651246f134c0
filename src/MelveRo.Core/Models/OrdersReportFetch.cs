using System.Collections.Generic;

namespace MelveRo.Core.Models;

/// <summary>
/// All orders fetched for a date range: the rows of every page, and Truncated when the
/// fetch stopped before the range was complete.
/// </summary>
public sealed record OrdersReportFetch(
    List<OrderReportRow> Rows,
    bool Truncated);

/// <summary>
/// A branch of the store.
/// </summary>
public sealed record BranchInfo(EntityId Id, string Name, bool IsDefault);

/// <summary>
/// A customer in brief: Id, Name and Mobile only.
/// </summary>
public sealed record CustomerBrief(long Id, string Name, string Mobile);

/// <summary>
/// One product line that the POS sends to create a new order.
/// </summary>
public sealed record PosOrderLine(
    EntityId ProductId,
    double Quantity,
    IReadOnlyList<(EntityId AttributeId, EntityId ChoiceId)>? Options = null,
    string Sku = "");
