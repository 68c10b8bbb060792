namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// Result of pinning a heartbeat agent; every value except Ok is a refusal reason.
/// </summary>
public enum UiHeartbeatPinOutcome
{
    Ok = 0,
    AgentNotFound = 1,
    NotOwned = 2,
    NoIdentity = 3,
    /// <summary>No selection — execute nothing.</summary>
    None = 4,
    /// <summary>Resolvable Name found.</summary>
    Resolved = 5,

    /// <summary>Other names callers use for the same refusals.</summary>
    NotFound = AgentNotFound,
    AgentNotOwned = NotOwned,
    NotAuthenticated = NoIdentity
}
