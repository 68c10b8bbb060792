namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// How a heartbeat history selection resolved to a UI pin.
/// </summary>
public enum UiHeartbeatPinOutcome
{
    /// <summary>No selection — execute nothing.</summary>
    None,
    /// <summary>Resolvable Name found.</summary>
    Resolved,
}
