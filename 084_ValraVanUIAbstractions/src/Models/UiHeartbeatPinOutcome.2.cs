namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// Result of pinning a heartbeat agent; every value except Ok is a refusal reason.
/// </summary>
public enum UiHeartbeatPinOutcome
{
    Ok = 0,
    AgentNotFound = 1,
    NotOwned = 2,
    NoIdentity = 3
}
