namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// Result of resolving a heartbeat pin — the outcome, the agent id and the name.
/// </summary>
public sealed record UiHeartbeatPinResult(
    UiHeartbeatPinOutcome Outcome,
    string? AgentId,
    string? Name);
