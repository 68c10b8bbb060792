namespace ValraVan.Workflow.Abstractions;

/// <summary>
/// One effect a transition runs: its kind, the plugin operation (and optional compensating
/// operation) it dispatches, its parameters, the catalog action it binds, and how it waits.
/// <see cref="CompensationOperationName"/> null means no compensation was authored.
/// </summary>
public sealed record WorkflowEffect(
    string Id,
    WorkflowEffectKind Kind,
    string PluginName,
    string OperationName,
    IReadOnlyDictionary<string, string> Parameters,
    string? CompensationOperationName = null,
    WorkflowOrphanPolicy OrphanPolicy = WorkflowOrphanPolicy.Block,
    string ActionId = "",
    bool ContinueOnFailure = false,
    bool SuspendUntilSignal = false,
    TimeSpan? SuspendTimeout = null);
