namespace Dispatch.IO.Saga;

/// <summary>The invocation a resolved step action receives.</summary>
/// <remarks>
/// <para>
/// TContext is the orchestrator-supplied execution context; Dispatch neither constructs nor inspects
/// it. The resolved action is expected to use it only for infrastructure concerns (data access,
/// messaging) and never to make domain decisions — those stay in the orchestrator.
/// </para>
/// <para>
/// On a resume invocation, <see cref="ResumeToken"/> carries the opaque token the orchestrator
/// supplied when it suspended the step; actions may use it to locate their provider-specific
/// checkpoint (a Stream Processing checkpoint id, a queue-correlation id, a correlation row id, …).
/// </para>
/// </remarks>
public sealed class SagaStepInvocation<TContext>
{
    /// <summary>Correlation id of the saga instance the step belongs to.</summary>
    public required string CorrelationId { get; init; }

    /// <summary>Client-declared step id, unique within the plan.</summary>
    public required string StepId { get; init; }

    /// <summary>Action reference, resolved through the host-owned resolver.</summary>
    public required string ActionRef { get; init; }

    /// <summary>Opaque, orchestrator-defined payload for forward execution (if any).</summary>
    public string? Payload { get; init; }

    /// <summary>Orchestrator-supplied execution context.</summary>
    public required TContext Context { get; init; }

    /// <summary><c>true</c> for compensation invocations, <c>false</c> for forward execution.</summary>
    public required bool IsCompensation { get; init; }

    /// <summary>1-based attempt number of this invocation within the overall execution.</summary>
    public required int Attempt { get; init; }

    /// <summary>Opaque infrastructure token for resuming a previously suspended step.</summary>
    public string? ResumeToken { get; init; }
}
