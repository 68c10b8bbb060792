namespace ValraVan.Workflow.Abstractions;

/// <summary>
/// An arc from one node to another: an optional guard predicate, the effects run in order when it
/// fires, and an optional node a failed effect chain routes to instead of failing the case.
/// </summary>
public sealed record WorkflowTransition(
    string Id,
    string Name,
    string FromNodeId,
    string ToNodeId,
    string? Guard,
    IReadOnlyList<WorkflowEffect> Effects,
    string? OnFailureNodeId = null);
