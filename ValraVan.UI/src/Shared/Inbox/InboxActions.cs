using ValraVan.Inbox.Contracts;

namespace ValraVan.UI.Components.Shared.Inbox;

/// <summary>
/// The lifecycle actions an inbox aggregate offers in its state, following the domain's
/// transition rules: a resolved aggregate can only be reopened; a live one can be acked (unless
/// already acked), deferred, escalated, and resolved or rejected when the viewer may resolve.
/// </summary>
public static class InboxActions
{
    /// <summary>Action keys: ack, defer, resolve, reject, reopen, escalate, deescalate.</summary>
    public static IReadOnlyList<string> For(InboxLocalStatus status, int escalationLevel, bool canResolve)
    {
        if (status == InboxLocalStatus.Resolved) return ["reopen"];

        var actions = new List<string>();
        if (status != InboxLocalStatus.Acked) actions.Add("ack");
        actions.Add("defer");
        if (canResolve) { actions.Add("resolve"); actions.Add("reject"); }
        actions.Add("escalate");
        if (escalationLevel > 0) actions.Add("deescalate");
        return actions;
    }
}
