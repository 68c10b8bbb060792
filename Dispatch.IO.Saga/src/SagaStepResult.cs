namespace Dispatch.IO.Saga;

/// <summary>The outcome a resolved step action returns to the dispatcher.</summary>
/// <remarks>
/// <list type="bullet">
/// <item><description><see cref="Completed"/> — the invocation succeeded.</description></item>
/// <item><description><see cref="Suspended"/> — the invocation cannot finish synchronously and
/// awaits an external signal (a Stream Processing checkpoint, a queue-correlation reply, a
/// correlation-store row). An optional <see cref="SagaStepResult.ResumeToken"/> is echoed back on
/// resume and an optional <see cref="SagaStepResult.ResumeDeadline"/> sets the upper bound before
/// the orchestrator gives up on the external signal.</description></item>
/// <item><description><see cref="Failed"/> — the invocation failed, with a stable infrastructure
/// code and an optional free-text message. See <see cref="SagaStepResult.Failed"/> and
/// <see cref="SagaStepFailedException"/>.</description></item>
/// </list>
/// </remarks>
public sealed class SagaStepResult
{
    /// <summary>
    /// Private so every result comes from the factories, which set only the fields meaningful for
    /// that outcome.
    /// </summary>
    private SagaStepResult(SagaStepOutcome outcome) => Outcome = outcome;

    /// <summary>Outcome of the invocation.</summary>
    public SagaStepOutcome Outcome { get; }

    /// <summary>Opaque serialised step output (only meaningful when <see cref="Outcome"/> is Completed).</summary>
    public string? Output { get; private set; }

    /// <summary>Stable infrastructure error code (only meaningful when <see cref="Outcome"/> is Failed).</summary>
    public string? ErrorCode { get; private set; }

    /// <summary>Free-text diagnostic message accompanying <see cref="ErrorCode"/>.</summary>
    public string? ErrorMessage { get; private set; }

    /// <summary>Opaque infrastructure token echoed back on the matching resume signal.</summary>
    public string? ResumeToken { get; private set; }

    /// <summary>Optional upper bound on how long the step may remain suspended.</summary>
    public DateTimeOffset? ResumeDeadline { get; private set; }

    /// <summary>The invocation completed synchronously.</summary>
    /// <param name="output">Opaque serialised step output.</param>
    public static SagaStepResult Completed(string? output = null) =>
        new(SagaStepOutcome.Completed) { Output = output };

    /// <summary>The invocation is waiting on an external signal.</summary>
    public static SagaStepResult Suspended(string? resumeToken = null, DateTimeOffset? resumeDeadline = null) =>
        new(SagaStepOutcome.Suspended) { ResumeToken = resumeToken, ResumeDeadline = resumeDeadline };

    /// <summary>The invocation failed with an infrastructure code and a diagnostic message.</summary>
    public static SagaStepResult Failed(string errorCode, string errorMessage)
    {
        // A failure must carry a non-empty code; the message is not checked and may be null or
        // empty.
        ArgumentException.ThrowIfNullOrEmpty(errorCode);
        return new SagaStepResult(SagaStepOutcome.Failed) { ErrorCode = errorCode, ErrorMessage = errorMessage };
    }
}
