/*
 * An immutable snapshot of one workflow's identity, definition version, status, token and
 * suspended counts, start and last-event times, and optional failure reason.
 */
namespace ValraVan.Workflow.Abstractions;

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
