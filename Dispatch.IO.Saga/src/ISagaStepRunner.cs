namespace Dispatch.IO.Saga;

/// <summary>Runs a saga's step plan against its persisted ledger, one operation per instance at a time.</summary>
/// <typeparam name="TState">The orchestrated state that holds the ledger.</typeparam>
/// <typeparam name="TContext">The orchestrator's execution context handed to every action.</typeparam>
public interface ISagaStepRunner<TState, TContext>
    where TState : class, IOrchestratedSagaState, new()
{
    /// <summary>Starts the plan, or continues it where an earlier run stopped.</summary>
    Task<SagaRunOutcome> RunAsync(string correlationId, IReadOnlyList<SagaStep> steps, TContext context, CancellationToken ct = default);

    /// <summary>Resolves the suspended step with <paramref name="resolution"/> and continues.</summary>
    Task<SagaRunOutcome> ResumeAsync(string correlationId, SagaStepResult resolution, TContext context, CancellationToken ct = default);

    /// <summary>Times out the named suspended step; <c>null</c> when the alarm is stale.</summary>
    Task<SagaRunOutcome?> ExpireAsync(string correlationId, string stepId, TContext context, CancellationToken ct = default);

    /// <summary>Cancels the run and undoes its completed steps.</summary>
    Task<SagaRunOutcome> CancelAsync(string correlationId, TContext context, CancellationToken ct = default);
}
