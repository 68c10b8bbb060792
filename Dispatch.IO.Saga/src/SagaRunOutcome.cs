/*
 * Holds the result of a saga run: its status, optional failure and suspension details (including a
 * resume token and deadline), and the list of step entries.
 */
namespace Dispatch.IO.Saga;

public sealed record SagaRunOutcome
{
    public required SagaRunStatus Status { get; init; }
    public string? FailedStepId { get; init; }
    public string? ErrorCode { get; init; }
    public string? ErrorMessage { get; init; }
    public string? SuspendedStepId { get; init; }
    public string? ResumeToken { get; init; }
    public DateTimeOffset? ResumeDeadline { get; init; }

    /// <summary>
    /// Marked required, like Status, so an outcome cannot be created without a step list.
    /// </summary>
    public required IReadOnlyList<SagaStepEntry> Steps { get; init; }
}
