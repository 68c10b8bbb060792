namespace Dispatch.IO;

/// <summary>
/// Durable store of received <see cref="InboxEntry"/> rows that turns away repeated deliveries.
/// </summary>
public interface IInboxStore
{
    /// <summary>
    /// Records a received message; false when an entry with the same idempotency key already
    /// exists, so the delivery is a duplicate and must not be processed again.
    /// </summary>
    Task<bool> TryAddAsync(InboxEntry entry, CancellationToken ct);

    /// <summary>Whether a message with <paramref name="idempotencyKey"/> was already received.</summary>
    Task<bool> ExistsAsync(string idempotencyKey, CancellationToken ct);

    /// <summary>Marks an entry processed.</summary>
    Task MarkProcessedAsync(Guid entryId, CancellationToken ct);

    /// <summary>Records a failed attempt; past <see cref="InboxEntry.MaxRetries"/> the entry is dead-lettered.</summary>
    Task MarkFailedAsync(Guid entryId, string errorMessage, CancellationToken ct);
}
