/*
 * Four report column kinds, with Text as the default zero value.
 */
namespace MelveRo.Core.Services.Reports;

public enum ColKind
{
    Text,
    Money,
    Number,
    Percent,
}
