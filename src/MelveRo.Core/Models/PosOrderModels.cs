/*
 * Immutable records for a coupon and an order result with identifiers and error text.
 */
namespace MelveRo.Core.Models;

public sealed record CouponInfo(
    long Id,
    string Code,
    string Name,
    string Type,
    double Amount,
    string Currency,
    double? MinAmount,
    double? MaxAmount
);

public sealed record PosOrderResult(
    bool Success,
    long OrderId,
    long ReferenceId,
    string Error
)
{
    /// <summary>
    /// Not a constructor parameter, so it stays null unless given in an object initializer.
    /// </summary>
    public OrderAmounts? Amounts { get; init; }
}
