namespace ValraVan.Storage.Abstractions;

/// <summary>
/// Cursor representing the replication position in the global append-only log.
/// </summary>
/// <param name="CommitId">Identifier of the store commit that produced the events.</param>
/// <param name="Sequence">Global sequence of the last seen event within/after the commit.</param>
public readonly record struct EventCursor(long CommitId, long Sequence)
{
    /// <summary>
    /// Gets the cursor representing the start of the global log.
    /// </summary>
    public static EventCursor Start => new(0, 0);
}

/// <summary>
/// A batch of event envelopes together with the next cursor to continue reading from.
/// </summary>
public sealed record EventBatch(IReadOnlyList<EventEnvelope> Events, EventCursor Next);
