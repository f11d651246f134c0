/*
 * Immutable records for paged results: each page record holds one page of items with its page
 * number, page count and overall item total.
 */
using System.Collections.Generic;

namespace MelveRo.Core.Models;

public sealed record CustomersPage(
    List<CustomerBrief> Items,
    int CurrentPage,
    int TotalPages,
    int Total);

public sealed record FeedbacksPage(
    List<Feedback> Items,
    int CurrentPage,
    int TotalPages,
    int Total);

public sealed record ReplyResult(bool Ok, string Message);

public sealed record AbandonedCartsPage(
    List<AbandonedCart> Items,
    int CurrentPage,
    int TotalPages,
    int Total);
