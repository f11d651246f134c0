/*
 * Permission levels: None is the default zero value, and Full has the highest value.
 */
namespace MelveRo.Core.Services.Auth;

public enum PermLevel
{
    None,
    View,
    Edit,
    Full,
}
