namespace Dispatch.IO;

/// <summary>
/// Durable store of <see cref="OutboxEntry"/> rows. Methods taking <c>lockedUntil</c> change a row
/// only while that value is still its claim.
/// </summary>
public interface IOutboxStore
{
    /// <summary>Adds an entry to the caller's unit of work.</summary>
    Task SaveAsync(OutboxEntry entry, CancellationToken ct);

    /// <summary>Claims up to <paramref name="batchSize"/> pending entries for <paramref name="lockDuration"/>.</summary>
    Task<IReadOnlyList<OutboxEntry>> ClaimBatchAsync(int batchSize, TimeSpan lockDuration, CancellationToken ct);

    /// <summary>Marks an entry delivered.</summary>
    Task MarkDispatchedAsync(Guid entryId, DateTimeOffset? lockedUntil, CancellationToken ct);

    /// <summary>Records a failed attempt and schedules the next one.</summary>
    Task MarkFailedAsync(Guid entryId, string errorMessage, DateTimeOffset? lockedUntil, CancellationToken ct);

    /// <summary>Gives up on an entry.</summary>
    Task DeadLetterAsync(Guid entryId, string reason, DateTimeOffset? lockedUntil, CancellationToken ct);

    /// <summary>Puts a dead-lettered entry back to pending; false when it is not dead-lettered.</summary>
    Task<bool> RequeueAsync(Guid entryId, CancellationToken ct);

    /// <summary>Failed entries under <paramref name="maxRetries"/> whose back-off has passed.</summary>
    Task<IReadOnlyList<OutboxEntry>> GetRetryableAsync(int maxRetries, int limit, CancellationToken ct);

    /// <summary>Deletes delivered entries older than <paramref name="olderThan"/>.</summary>
    Task<int> CleanupDispatchedAsync(TimeSpan olderThan, CancellationToken ct);

    /// <summary>Counts entries by status.</summary>
    Task<OutboxStatistics> GetStatisticsAsync(CancellationToken ct);

    /// <summary>Records the gateways an entry has been delivered to.</summary>
    Task UpdateDispatchedGatewaysAsync(Guid entryId, string[] dispatchedGateways, DateTimeOffset? lockedUntil, CancellationToken ct);
}
