namespace ValraVan.Inbox.Contracts;

/// <summary>Status of an item in the local Inbox Item DB, distinct from the message's current
/// status at its source: the vertical vocabulary every source domain maps its own status into
/// (see <see cref="InboxLocalStatusMapping"/>), so queries across the inbox read cleanly.</summary>
public enum InboxLocalStatus
{
    /// <summary>
    /// Open is value zero, so an unset or default status reads as Open.
    /// </summary>
    Open,
    Acked,
    Deferred,
    Resolved,
    Reopened,
    Escalated,
    InProgress,
}
