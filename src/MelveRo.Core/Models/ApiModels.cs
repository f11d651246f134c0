using System.Collections.Generic;

namespace MelveRo.Core.Models;

/// <summary>
/// Full category shape — Id/Name/Status/ParentId/Level/Image.
/// </summary>
public sealed record CategoryFull(
    long Id,
    string Name,
    string Status,
    long? ParentId,
    int Level,
    string Image);

/// <summary>
/// Category detail with Arabic and English names.
/// </summary>
public sealed record CategoryDetail(
    string NameAr,
    string NameEn,
    string Status,
    long? ParentId,
    string Image);

/// <summary>Orders list page wrapper.</summary>
public sealed record OrdersPage(
    List<OrderListItem> Items,
    int CurrentPage,
    int TotalPages,
    int Total);

/// <summary>
/// Order-level monetary totals:
/// Total produits, Remise, Livraison, [+ Taxe when present], Total client.
/// </summary>
public sealed record OrderAmounts(
    double SubTotal,
    double Discount,
    double Shipping,
    double Tax,
    double TaxPercent,
    double Total,
    string Currency,
    bool TaxIncluded)
{
    /// <summary>
    /// Compares against a small margin rather than zero, so rounding residue in a double such as
    /// 0.00005 counts as no tax; zero and negative values also give false.
    /// </summary>
    public bool HasTax => Tax > 0.0001;
}
