namespace ValraVan.Application.Abstractions.Heartbeat;

/// <summary>
/// One folder of the heartbeat's bucketed surprises: many <see cref="SilentEventRecord"/>s
/// folded by (Source, Category) so the heartbeat reads a summarized snapshot instead of
/// raw per-row records.
/// </summary>
public sealed record SilentEventBucket(
    string Source,
    string? Category,
    int Count,
    DateTime LatestAt,
    string? SampleSummary);
