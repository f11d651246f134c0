/*
 * Immutable catalog records: a page of product rows with paging counts, id-name pairs, category
 * entries, and one variant's value ids, codes, stock and price.
 */
namespace MelveRo.Core.Models;

public sealed record ProductsPage(
    List<ProductListItem> Items,
    int CurrentPage,
    int TotalPages,
    int Total);

/// <summary>عنصر اسم مع رقمه.</summary>
public sealed record NamedItem(long Id, string Name)
{
    /// <summary>
    /// Text formatting of an item shows only its name.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// تفاصيل نسخة منتج للعرض والتعديل.
/// </summary>
public sealed record VariantDetail(
    EntityId Id,
    List<EntityId> ValueIds,
    string Barcode,
    string Sku,
    double Stock,
    bool Unlimited,
    double Price,
    string Label = "",
    IReadOnlyList<VariantSelection>? Selections = null);

public sealed record CategoryItem(long Id, string Name);
