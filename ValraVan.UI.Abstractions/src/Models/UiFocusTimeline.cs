/*
 * Immutable records describing a timeline for one focus key: an optional committed snapshot
 * summary plus a required list of entries, each with a timestamp, source, type, optional agent,
 * run, trace and span IDs, and a payload dictionary.
 */
namespace ValraVan.UI.Abstractions.Models;

public sealed record UiFocusTimeline
{
    public required string FocusKey { get; init; }
    public UiFocusTimelineSnapshot? Snapshot { get; init; }
    public required IReadOnlyList<UiFocusTimelineEntry> Entries { get; init; }
    public bool Truncated { get; init; }
}

public sealed record UiFocusTimelineSnapshot(
    string SnapshotId,
    DateTime CommittedAt,
    string CommittedBy,
    string Synthesis,
    int ItemCount);

public sealed record UiFocusTimelineEntry
{
    public required DateTime Timestamp { get; init; }
    public required UiFocusTimelineSource Source { get; init; }
    public required string Type { get; init; }
    public string? AgentId { get; init; }
    public string? RunId { get; init; }
    public string? OtelTraceId { get; init; }
    public string? OtelSpanId { get; init; }
    /// <summary>
    /// Payload is not marked required and has no default, so callers should allow it to be null
    /// when an initializer omits it.
    /// </summary>
    public IReadOnlyDictionary<string, object?> Payload { get; init; }
}
