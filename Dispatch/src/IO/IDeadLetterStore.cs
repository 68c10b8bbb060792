namespace Dispatch.IO;

/// <summary>Durable store of <see cref="DeadLetterEntry"/> rows.</summary>
public interface IDeadLetterStore
{
    /// <summary>Stores a new entry.</summary>
    Task AddAsync(DeadLetterEntry entry, CancellationToken ct);

    /// <summary>Open entries, oldest first, optionally only those with <paramref name="reason"/>.</summary>
    Task<IReadOnlyList<DeadLetterEntry>> GetEntriesAsync(int limit, string? reason, CancellationToken ct);

    /// <summary>Marks an entry retried.</summary>
    Task RetryAsync(Guid entryId, CancellationToken ct);

    /// <summary>Settles an entry with <paramref name="resolution"/>.</summary>
    Task ResolveAsync(Guid entryId, DeadLetterResolution resolution, CancellationToken ct);

    /// <summary>Deletes settled entries created before <paramref name="olderThan"/> ago.</summary>
    Task<int> CleanupResolvedAsync(TimeSpan olderThan, CancellationToken ct);

    /// <summary>Counts entries by resolution.</summary>
    Task<DeadLetterStatistics> GetStatisticsAsync(CancellationToken ct);
}
