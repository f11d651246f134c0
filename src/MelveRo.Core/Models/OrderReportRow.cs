using System;
using System.Collections.Generic;

namespace MelveRo.Core.Models;

/// <summary>
/// One order, normalised for the reports.
///
/// Each order is kept as its own row so it can be summed along any
/// dimension: status, payment, product, customer, branch.
///
/// <para>
/// <c>Items</c> is the order's list of (name, qty), for the
/// top products and the number of items sold.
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
