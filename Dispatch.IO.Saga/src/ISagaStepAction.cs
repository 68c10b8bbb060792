namespace Dispatch.IO.Saga;

/// <summary>A step action (forward or compensation) resolved from an action reference.</summary>
public interface ISagaStepAction<TContext>
{
    /// <summary>Runs the step; failures may be returned or thrown as <see cref="SagaStepFailedException"/>.</summary>
    Task<SagaStepResult> InvokeAsync(SagaStepInvocation<TContext> invocation, CancellationToken ct);
}
