namespace ValraVan.Workflow.Application;

/// <summary>
/// Result of a single guarded workflow transition execution.
/// IsSuspended=true indicates the fiber has paused and will be resumed via ISagaLifecycleHandler.
/// When RequestId is set, TransitionRunner persists a SuspensionRecord before awaiting the signal.
/// </summary>
public sealed record WorkflowAdvanceResult(
    bool                   Advanced,
    string?                FromNode,
    string?                ToNode,
    string?                ErrorCode,
    IReadOnlyList<string> Violations,
    bool                   IsSuspended = false,
    string?                RequestId  = null)
{
    public static WorkflowAdvanceResult Ok(string from, string to)
        => new(true, from, to, null, Array.Empty<string>());

    /// <summary>
    /// A null violations list becomes empty, so Violations is never null from these factories.
    /// </summary>
    public static WorkflowAdvanceResult Blocked(string errorCode, IReadOnlyList<string>? violations = null)
        => new(false, null, null, errorCode, violations ?? Array.Empty<string>());

    /// <summary>
    /// Advanced is false here with no ErrorCode, so callers must test IsSuspended before reading a
    /// false Advanced as a block.
    /// </summary>
    public static WorkflowAdvanceResult Suspended(string requestId)
        => new(false, null, null, null, Array.Empty<string>(),
               IsSuspended: true, RequestId: requestId);
}
