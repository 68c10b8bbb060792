namespace ValraVan.UI.Abstractions.Services;

/// <summary>One selectable edge location shown in the overview's Edge Location dropdown.</summary>
/// <param name="BridgeId">The edge's <c>InstanceId</c> (bridge id) — the dropdown's value.</param>
/// <param name="DisplayName">Human-readable label for the dropdown.</param>
/// <param name="Online">True when the edge's <c>LastSeenUtc</c> is within the pool's online window (drives the green-dot treatment).</param>
public sealed record UiEdgeLocationOption(string BridgeId, string DisplayName, bool Online);

/// <summary>Platform-neutral escalation channel row rendered in the overview Escalation card.</summary>
public sealed record UiEscalationChannel(string Key, string DisplayName, bool IsCrossChannel);

/// <summary>Platform-neutral escalation target row rendered in the overview Escalation card.</summary>
public sealed record UiEscalationTarget(string Id, string DisplayName, string Kind, string? Hint = null);

/// <summary>Platform-neutral escalation priority row rendered in the overview Escalation card.</summary>
public sealed record UiEscalationPriority(string Id, string DisplayName);

/// <summary>Escalation Card command payload captured by a UI adapter.</summary>
public sealed record UiEscalationDirective(string Channel, string Target, string Priority, string Note, string? Recipient = null);
