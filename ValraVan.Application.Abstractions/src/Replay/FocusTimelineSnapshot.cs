/*
 * Immutable record of the committed snapshot a Focus timeline was projected from;
 * FocusTimeline.Snapshot holds it.
 */
namespace ValraVan.Application.Abstractions.Replay;

public sealed record FocusTimelineSnapshot
{
    public required string SnapshotId { get; init; }
    public required DateTime CommittedAt { get; init; }
    public required string CommittedBy { get; init; }
    public string? Synthesis { get; init; }
    /// <summary>
    /// Optional, so it stays zero when not set.
    /// </summary>
    public int ItemCount { get; init; }
}
