/*
 * Describes a product for IStoreApi.CreateProductAsync and UpdateProductAsync, along with an
 * English translation of its text fields and a parser from status tokens to ProductStatus.
 * FromToken treats a null token as empty, then trims and lower-cases it, so "  SALE " gives
 * Available. Any other token gives null rather than a default status, so callers must handle that
 * case themselves.
 */
namespace MelveRo.Core.Models.Write;

public enum ProductStatus { Available, Hidden, OutOfStock }

/// <summary>
/// بيانات كتابة منتج: كل حقل Optional، والحقل غير المحدّد لا يُرسل للمتجر.
/// </summary>
public sealed class ProductWrite
{
    public Optional<string> Name { get; init; }
    public Optional<string> Subtitle { get; init; }
    public Optional<string> Description { get; init; }
    public Optional<string> ProductType { get; init; }
    public Optional<ProductStatus> Status { get; init; }
    public Optional<string> Sku { get; init; }
    public Optional<string> Mpn { get; init; }
    public Optional<string> Gtin { get; init; }
    /// <summary>
    /// Price, sale price, cost, quantities and weight are doubles, and no range or sign is enforced
    /// here.
    /// </summary>
    public Optional<double> Price { get; init; }
    public Optional<double> SalePrice { get; init; }
    public Optional<double> CostPrice { get; init; }
    public Optional<double> Quantity { get; init; }
    public Optional<double> MaxQuantityPerOrder { get; init; }
    public Optional<double> Weight { get; init; }
    public Optional<string> WeightType { get; init; }
    public Optional<bool> RequireShipping { get; init; }
    /// <summary>
    /// Categories and tags are both given as lists of long ids.
    /// </summary>
    public Optional<IReadOnlyList<long>> CategoryIds { get; init; }
    public Optional<IReadOnlyList<long>> Tags { get; init; }
    /// <summary>
    /// Because the value inside Optional is nullable, a brand set to null differs from a brand left
    /// unset.
    /// </summary>
    public Optional<long?> BrandId { get; init; }
    public Optional<string> MetaTitle { get; init; }
    public Optional<string> MetaDescription { get; init; }
    public Optional<string> MetaUrl { get; init; }
    /// <summary>
    /// The English value may also be a set null, and each of its own fields is separately Optional.
    /// </summary>
    public Optional<ProductTranslation?> English { get; init; }
}

/// <summary>الترجمة الإنجليزية لحقول المنتج النصية.</summary>
public sealed class ProductTranslation
{
    public Optional<string> Name { get; init; }
    public Optional<string> Subtitle { get; init; }
    public Optional<string> Description { get; init; }
}

/// <summary>رموز حالة المنتج كما تظهر في القوائم والملفات: sale / hidden / out.</summary>
public static class ProductStatusText
{
    /// <summary>الحالة من رمزها، أو null لرمز فارغ أو غير معروف.</summary>
    public static ProductStatus? FromToken(string? token) => (token ?? "").Trim().ToLowerInvariant() switch
    {
        "sale" => ProductStatus.Available,
        "hidden" => ProductStatus.Hidden,
        "out" => ProductStatus.OutOfStock,
        _ => null,
    };
}
