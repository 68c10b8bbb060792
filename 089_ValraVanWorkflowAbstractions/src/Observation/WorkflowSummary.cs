using ValraVan.Workflow.Abstractions.Definitions;
using ValraVan.Workflow.Abstractions.Runtime;

namespace ValraVan.Workflow.Abstractions.Observation;

/// <summary>
/// Immutable snapshot of one workflow; FailureReason may be null, so readers must handle its
/// absence.
/// </summary>
public sealed record WorkflowSummary(
    string           WorkflowId,
    string           TenantId,
    string           DefinitionKey,
    int              DefinitionVersion,
    WorkflowStatus   Status,
    int              TokenCount,
    int              SuspendedCount,
    DateTime         StartedAt,
    DateTime         LastEventAt,
    string?          FailureReason);
