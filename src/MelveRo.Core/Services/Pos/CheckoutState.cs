/*
 * Four POS checkout result states, with Success as the default zero value.
 */
namespace MelveRo.Core.Services.Pos;

public enum CheckoutState
{
    Success,
    Queued,
    Failed,
    NeedsSetup,
}
