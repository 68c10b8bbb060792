using ValraVan.Application.Abstractions.Inbox;

namespace ValraVan.Application.Inbox;

/// <summary>
/// Default significance classifier for inbox IngestEvents. Treats content_types carrying
/// engagement and lifecycle tokens (comment, reply, status, mention, review, merge,
/// changes_requested, clos*, resolv*, fail*, escalat*, blocked, note, etc.) as
/// significant; everything else is notification-level.
///
/// The default is intentionally permissive on the significant side: over-marking a
/// routine event as significant only makes the inbox slightly noisier.
/// </summary>
public sealed class DefaultInboxEventSignificanceClassifier : IInboxEventSignificanceClassifier
{
    private static readonly string[] SignificantTokens =
    [
        "comment", "reply", "note", "discussion",
        "status", "state", "transition", "reopen", "assign",
        "mention", "request", "addressed",
        "review", "approv", "changes_requested", "merge",
        "clos", "resolv", "escalat",
        "fail", "error", "incident", "blocked",
    ];

    public InboxEventBehavior Classify(string contentType, string source, string tenantId = "")
    {
        // A null, empty or whitespace content type carries no discriminator, so it stays
        // notification-level.
        if (string.IsNullOrWhiteSpace(contentType))
        {
            return InboxEventBehavior.Ignore;
        }

        // Lowercasing first lets the ordinal token match below ignore case in the event's content
        // type.
        string lower = contentType.ToLowerInvariant();
        int lastDot = lower.LastIndexOf('.');
        // Only the segment after the last dot is matched: "pr.review_submitted" gives
        // "review_submitted". With no dot, or a trailing dot as in "issue.", the whole lowercased
        // string is used.
        string discriminator = lastDot >= 0 && lastDot < lower.Length - 1
            ? lower[(lastDot + 1)..]
            : lower;

        // Tokens match as substrings, so stems like "approv", "clos" and "resolv" also match
        // "approved", "closed" and "resolution". The first hit wins, and array order does not
        // change the result.
        foreach (string token in SignificantTokens)
        {
            if (discriminator.Contains(token, StringComparison.Ordinal))
            {
                return InboxEventBehavior.StartNewOrResurface;
            }
        }
        return InboxEventBehavior.Ignore;
    }
}
