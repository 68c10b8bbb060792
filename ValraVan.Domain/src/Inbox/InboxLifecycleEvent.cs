namespace ValraVan.Domain.Inbox;

/// <summary>
/// Lifecycle action applied to an inbox notification.
/// </summary>
public enum InboxLifecycleAction
{
    /// <summary>
    /// Action values do not line up with LocalStatus: Resolve is 2 here, but Resolved is 3 there.
    /// </summary>
    Ack = 0,
    Defer = 1,
    Resolve = 2,
    Reopen = 3,
    Escalate = 4,
    Deescalate = 5,
    Comment = 6,
    WorkflowStepApproved = 7,
    WorkflowStepRejected = 8,
    Acked = 9,
    Deferred = 10,
    Resolved = 11,
    Reopened = 12,
    Escalated = 13,
    Deescalated = 14,
    Commented = 15,
}

/// <summary>
/// Origin of an inbox lifecycle action.
/// </summary>
public enum InboxLifecycleOrigin
{
    User = 0,
    Agent = 1,
    Workflow = 2,
    Plugin = 3,
    UserCommand = 4,
    IngestorRefresh = 5,
    IngestorTerminal = 6,
    Application = 7,
}

/// <summary>
/// Outcome of a resolved inbox notification.
/// </summary>
public enum InboxResolution
{
    /// <summary>
    /// Completed is 0, so an unset resolution reads as Completed.
    /// </summary>
    Completed = 0,
    Rejected = 1,
    /// <summary>Another name for Completed.</summary>
    Done = Completed,
}

/// <summary>
/// Local status of an inbox notification.
/// </summary>
public enum LocalStatus
{
    Open = 0,
    Acked = 1,
    Deferred = 2,
    Resolved = 3,
    Reopened = 4,
    Escalated = 5,
    /// <summary>Other names: New and Pending for Open, Acknowledged for Acked.</summary>
    New = Open,
    Pending = Open,
    Acknowledged = Acked,
}
