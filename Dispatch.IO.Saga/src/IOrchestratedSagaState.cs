namespace Dispatch.IO.Saga;

/// <summary>State of a saga driven by a step ledger through <see cref="ISagaStepRunner{TState,TContext}"/>.</summary>
public interface IOrchestratedSagaState : ISagaState
{
    /// <summary>The per-step rows of the run, in plan order.</summary>
    IList<SagaStepEntry> Steps { get; set; }

    /// <summary>Stable infrastructure code recorded when the saga reaches a terminal status.</summary>
    string? TerminationCode { get; set; }
}
