namespace Dispatch.IO.Saga;

/// <summary>
/// Base state record for a generic, step-list-driven saga managed by Dispatch. A concrete state
/// class needs only add the orchestrator's own domain state.
/// </summary>
/// <remarks>
/// Define a hydrated <see cref="ISagaState"/> for the orchestrator that extends this base and
/// declares its own business fields. The generic <see cref="SagaState.Version"/> concurrency check
/// applies and <see cref="Steps"/> holds the per-step rows.
/// </remarks>
public abstract class OrchestratedSagaState : SagaState, IOrchestratedSagaState
{
    /// <inheritdoc />
    public IList<SagaStepEntry> Steps { get; set; } = [];

    /// <summary>Stable infrastructure code recorded when the saga reaches a terminal status.</summary>
    public string? TerminationCode { get; set; }
}
