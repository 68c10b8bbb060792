using System.Collections.Generic;
using System.Linq;

namespace ValraVan.Inbox.Contracts;

public static class InboxLocalStatusMapping
{
    /// <summary>
    /// Terminal source-domain statuses. Everything else is live.
    /// </summary>
    public static readonly IReadOnlyList<string> Terminal =
        ["completed", "resolved", "rejected", "closed", "declined"];

    /// <summary>
    /// Given a source-domain status string plus optional context
    /// (escalation level + whether a reopen reason exists), project
    /// into the unified InboxLocalStatus.
    /// </summary>
    public static InboxLocalStatus From(string status,
                                        int    escalationLevel = 0,
                                        bool   hasReopenReason = false)
    {
        // Case and padding are ignored, and null or blank input ends as Open.
        var s = (status ?? string.Empty).Trim().ToLowerInvariant();

        // Checked before escalation and reopen, so a terminal status always maps to Resolved,
        // whatever the level or reopen flag.
        if (Terminal.Contains(s))
            return InboxLocalStatus.Resolved;

        if (escalationLevel > 0)
            return InboxLocalStatus.Escalated;

        // A plain "pending" without a reopen reason falls through to Open.
        if (s == "reopened" || (hasReopenReason && s == "pending"))
            return InboxLocalStatus.Reopened;

        return s switch
        {
            "acknowledged" or "acked" => InboxLocalStatus.Acked,
            "deferred"                => InboxLocalStatus.Deferred,
            _                         => InboxLocalStatus.Open
        };
    }
}
