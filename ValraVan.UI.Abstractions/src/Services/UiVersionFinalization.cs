namespace ValraVan.UI.Abstractions.Services;

/// <summary>Result of finalizing a tenant authoring version. <c>OutwardAttempted</c> is false when no live promotion ran — the creative artifact is stored either way.</summary>
public sealed record UiVersionFinalizeResult(string WorkUnitId, string Version, bool OutwardAttempted, bool OutwardSucceeded, string OutwardDetail);

/// <summary>Result of a major version bump. The new MAJOR line is seeded from the prior line's final workflow — never a clean slate — and the outward provisioning is a separate, explicit, gated step.</summary>
public sealed record UiMajorBumpResult(string WorkUnitId, string FromLine, string NewLine, string NewLineSeed, bool OutwardAttempted, bool OutwardSucceeded, string OutwardDetail);

/// <summary>One row of the Platform Authoring workflow-definition catalogue.</summary>
public sealed record UiWorkflowDefinitionRow(
    string Key, int Version, int Nodes, int Transitions, int Gateways,
    bool IsPlatform, bool ShadowedByTenantVersion = false);

/// <summary>One node of the drill-downable authoring workflow topology.</summary>
public sealed record UiWorkflowNodeRow(string Id, string Kind, string MapsToStatus, bool Terminal, string GatewayType);

/// <summary>One transition of the authoring workflow topology.</summary>
public sealed record UiWorkflowTransitionRow(string Id, string Name, string From, string To, bool HasGuard, int Effects);
