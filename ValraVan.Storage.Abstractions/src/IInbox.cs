/*
 * Declares storage for incoming messages identified by string id. Reads are split into pending
 * messages and retryable ones under a maxRetries ceiling, which defaults to 3. The outcome is
 * recorded per id by MarkAsProcessedAsync or by MarkAsFailedAsync, which takes an error message.
 * Processed entries older than a given age can be purged, and the purge returns a long.
 */
namespace ValraVan.Storage.Abstractions;

public interface IInbox
{
    Task<bool> AddAsync(InboxMessage message, CancellationToken cancellationToken = default);
    Task<int> AddBatchAsync(IEnumerable<InboxMessage> messages, CancellationToken cancellationToken = default);
    Task<IEnumerable<InboxMessage>> GetPendingAsync(int limit = 100, CancellationToken cancellationToken = default);
    Task MarkAsProcessedAsync(string messageId, CancellationToken cancellationToken = default);
    Task MarkAsFailedAsync(string messageId, string errorMessage, CancellationToken cancellationToken = default);
    Task<IEnumerable<InboxMessage>> GetRetryableAsync(int maxRetries = 3, int limit = 100, CancellationToken cancellationToken = default);
    Task<bool> ExistsAsync(string messageId, CancellationToken cancellationToken = default);
    Task<long> CleanupProcessedAsync(TimeSpan olderThan, CancellationToken cancellationToken = default);
    Task<InboxStatistics> GetStatisticsAsync(CancellationToken cancellationToken = default);
}
