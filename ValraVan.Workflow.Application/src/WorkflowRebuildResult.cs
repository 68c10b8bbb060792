namespace ValraVan.Workflow.Application;

/// <summary>
/// Outcome of <see cref="IWorkflowRebuilder"/>: how many entity instances were
/// re-projected (left <c>Missing</c> and returned to circulation) and how many were
/// found to be already present.
/// </summary>
/// <param name="Projected">Entities re-projected from <c>Missing</c> into circulation.</param>
/// <param name="Missing">Entities that were already present (left untouched).</param>
public sealed record WorkflowRebuildResult(int Projected, int Missing);
