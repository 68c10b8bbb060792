/*
 * Page state values: Ready at zero, then four named states that are not ready.
 */
namespace ValraVan.UI.Abstractions.Models;

public enum UiPageState
{
    Ready = 0,
    NeedsConfiguration = 1,
    NeedsConsent = 2,
    RoleBlocked = 3,
    Unhealthy = 4
}
