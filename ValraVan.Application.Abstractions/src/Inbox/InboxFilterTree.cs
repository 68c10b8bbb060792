namespace ValraVan.Application.Abstractions.Inbox;

/// <summary>
/// FUNC-INBOX-11. The tree the source/kind/subtype filter-tree endpoint returns:
/// for each source category, the active count and the kinds under it; for each
/// kind, the active count and its known subtypes.
///
/// F-U25-INBOX-01: the counts are per-source, per-kind active-row counts.
/// </summary>
public sealed record InboxFilterTreeNode(
    string Source,
    int Count,
    IReadOnlyList<InboxFilterKindNode> Kinds);

/// <summary>
/// One kind under a source node. Count is this kind's own active-row count, listed alongside its
/// known subtypes.
/// </summary>
public sealed record InboxFilterKindNode(
    string Kind,
    int Count,
    IReadOnlyList<InboxFilterSubtypeCount> Subtypes);
