using MelveRo.Core.Models;

namespace MelveRo.Core.Services.Pos;

/// <summary>Result of attempting to take a paid order.</summary>
public sealed record CheckoutResult(CheckoutState State, long OrderId, long ReferenceId, string Message)
{
    /// <summary>The created order's totals, for the receipt.</summary>
    public OrderAmounts? Amounts { get; init; }
}
