namespace Dispatch.IO.Saga;

/// <summary>
/// Persisted snapshot of a single step's lifecycle within an <see cref="IOrchestratedSagaState"/>.
/// </summary>
/// <remarks>
/// <para>
/// Carries the client-chosen <see cref="StepId"/> and <see cref="ActionRef"/>, opaque forward and
/// compensation payloads, the latest attempt number, the current status, and the infrastructure
/// outcome (output, error code, error message, resume token, resume deadline). The dispatcher
/// persists one entry per accepted step before scheduling its first execution; subsequent
/// observations update this entry.
/// </para>
/// <para>
/// The orchestrator may read per-step rows via the store for its own queries — for example, to
/// render a progress screen — but is expected to make business decisions based on its own
/// state-machine state, not on a step's persisted status.
/// </para>
/// </remarks>
public sealed class SagaStepEntry
{
    /// <summary>Client-chosen step id, unique within the plan. See <see cref="SagaExecutionPlan{TContext}.Steps"/>.</summary>
    public string StepId { get; set; } = string.Empty;

    /// <summary>Action reference resolved through the host's <c>ISagaStepResolver</c>.</summary>
    /// <remarks>
    /// Must be a stable, non-namespaced, opaque identifier (for example "redirect.stop-auth",
    /// "loans.close-pl"). The dispatcher does no parsing, no path construction and no transport
    /// selection; it looks the reference up in the resolver and invokes the returned action.
    /// </remarks>
    public string ActionRef { get; set; } = string.Empty;

    /// <summary>Whether the overall execution should continue to the next step if this one fails.</summary>
    public bool ContinueOnFailure { get; set; }

    /// <summary>Opaque business payload supplied by the orchestrator for forward execution (if any).</summary>
    public string? Payload { get; set; }

    /// <summary>Compensating action reference (optional, mirror of <see cref="ActionRef"/>).</summary>
    public string? CompensationRef { get; set; }

    /// <summary>Opaque compensation payload received at submission time (if any).</summary>
    public string? CompensationPayload { get; set; }

    /// <summary>Lifecycle status. Updated by the dispatcher as it observes invocation outcomes.</summary>
    public SagaStepStatus Status { get; set; }

    /// <summary>1-based attempt number of the most recent invocation. Zero until the step has been attempted at least once.</summary>
    public int Attempt { get; set; }

    /// <summary>Opaque serialised output produced on success (if any). Orchestrator-defined shape.</summary>
    public string? Output { get; set; }

    /// <summary>Stable infrastructure error code recorded when the invocation fails.</summary>
    public string? ErrorCode { get; set; }

    /// <summary>Free-text diagnostic recorded when the invocation fails.</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>Opaque infrastructure token surfaced on suspension and supplied back to the action on resume.</summary>
    public string? ResumeToken { get; set; }

    /// <summary>Optional upper bound on how long the step may remain suspended before forced timeout.</summary>
    public DateTimeOffset? ResumeDeadline { get; set; }

    /// <summary>
    /// Stable infrastructure error code recorded when the compensating invocation for this step
    /// fails. Null until a compensation failure has been recorded.
    /// </summary>
    public string? CompensationErrorCode { get; set; }

    /// <summary>
    /// Free-text diagnostic recorded when the compensating invocation for this step fails. Null
    /// until a compensation failure has been recorded.
    /// </summary>
    public string? CompensationErrorMessage { get; set; }
}
