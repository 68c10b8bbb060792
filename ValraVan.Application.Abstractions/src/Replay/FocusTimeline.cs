namespace ValraVan.Application.Abstractions.Replay;

/// <summary>
/// Result of one timeline read. Snapshot may be null while Entries still hold items, so check each
/// separately.
/// </summary>
public sealed record FocusTimeline
{
    /// <summary>
    /// Required key identifying the Focus.
    /// </summary>
    public required string FocusKey { get; init; }

    /// <summary>
    /// The snapshot this timeline was projected from, or null when the Focus
    /// has never been committed (live-only case). The UI greys out briefs
    /// and highlights when Snapshot is null.
    /// </summary>
    public FocusTimelineSnapshot? Snapshot { get; init; }

    /// <summary>
    /// Sorted ascending by Timestamp. Never null; empty list when nothing.
    /// </summary>
    public required IReadOnlyList<FocusTimelineEntry> Entries { get; init; }

    /// <summary>
    /// True when the query's limit bound was hit before the full receipt
    /// chain was walked; caller should paginate with a tighter From.
    /// </summary>
    public bool Truncated { get; init; }
}
