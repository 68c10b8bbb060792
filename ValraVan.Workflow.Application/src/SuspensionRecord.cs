using ValraVan.Workflow.Abstractions;

namespace ValraVan.Workflow.Application;

/// <summary>
/// Durable record of a suspended workflow fiber.
/// Enables cross-restart resumption by re-establishing execution identity
/// and token context from durable state alone (GRD-WF-COORD-001 §6.4.1).
///
/// Persisted via IExecutionStorage.SaveSuspensionAsync(RequestId, this, ct).
/// </summary>
public sealed record SuspensionRecord(
    string          RequestId,
    string          WorkflowId,
    string          TransitionId,
    int             EffectIndex,
    TokenId         TokenId,
    ResumeEnvelope  Envelope,
    string?         SagaCorrelationId = null,
    DateTimeOffset? ExpiresAt         = null,
    string?         ChildCaseId       = null)
{
    /// <summary>
    /// Only the presence of ChildCaseId decides this, so a suspension counts as a subprocess
    /// exactly when a child case id was stored.
    /// </summary>
    public bool IsSubprocess => ChildCaseId is not null;
}
