/*
 * Init-only snapshot of dead letter counts per resolution state, an overall total, counts per
 * failure reason, and the oldest unresolved time.
 */
namespace ValraVan.Storage.Abstractions;

/// <summary>
/// Statistics about dead letter storage utilization
/// </summary>
public record DeadLetterStatistics
{
    public long UnresolvedCount { get; init; }
    public long RetriedCount { get; init; }
    public long ResolvedCount { get; init; }
    public long DiscardedCount { get; init; }

    /// <summary>
    /// Set on its own, not computed from the four counts above.
    /// </summary>
    public long TotalCount { get; init; }
    public Dictionary<DeadLetterReason, long> CountsByReason { get; init; } = new();
    public DateTime? OldestUnresolvedAt { get; init; }
}
