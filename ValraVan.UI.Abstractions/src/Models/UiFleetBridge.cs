namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// Fleet agent bridge visualization model.
/// </summary>
public sealed record UiFleetBridge(
    string BridgeId,
    string UserId,
    DateTime ConnectedAt,
    DateTime? LastHeartbeat,
    bool HasSigningKey,
    UiFleetBridgeReadiness Readiness,
    IReadOnlyList<UiFleetAgent> Agents,
    IReadOnlyList<UiFleetEdgePlugin> Plugins);

/// <summary>
/// Mapped fleet edge plugin for UI.
/// </summary>
public sealed record UiFleetEdgePlugin(
    string Name,
    IReadOnlyList<string> Operations,
    bool Enabled);

/// <summary>
/// Mapped fleet readiness.
/// </summary>
public sealed record UiFleetBridgeReadiness(
    UiFleetReadinessStatus Status,
    IReadOnlyList<string> Issues);
