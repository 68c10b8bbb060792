/*
 * Shared inbox vocabulary: four rule kinds, which rows a rule targets (aggregates, events or
 * either), how an event is handled, and fixed string constants for approvals.
 */
namespace ValraVan.Application.Abstractions.Inbox;

public enum InboxRuleType
{
    Correlation = 0,
    View = 1,
    ApprovalGate = 2,
    CategoryMark = 3,
}

public enum InboxRows
{
    Aggregates = 0,   // coalesced interactions / pull requests / issues
    Events     = 1,   // individual latest-state signals
    Any        = 2,
}

public enum InboxEventBehavior
{
    Ignore              = 0,
    StartNewOrResurface = 2,
}

public static class InboxApprovals
{
    public const string Sentinel = "_approval";
    public const string PendingStatus = "pending_approval";
    public const string ContentTypeFragment = "approval";
}
