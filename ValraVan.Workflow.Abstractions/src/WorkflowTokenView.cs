namespace ValraVan.Workflow.Abstractions;

/// <summary>Per-token MI row: where it is, its merge scope, and whether it is suspended.</summary>
public sealed record WorkflowTokenView(long TokenId, string Node, string Scope, bool Suspended, string? SuspendedRequestId);
