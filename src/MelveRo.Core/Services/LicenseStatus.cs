/*
 * Two license states, with NeedsActivation as the default zero value.
 */
namespace MelveRo.Core.Services;

public enum LicenseStatus
{
    NeedsActivation,
    Activated,
}
