/*
 * Declares storage for messages that could not be processed. It supports single and batch adds,
 * listing with a result cap of 100 by default and an optional reason, and retry or resolution of
 * one message by its string id. It also offers age-based cleanup of resolved entries, statistics,
 * and search by type, reason and time window.
 */
using ValraVan.SharedKernel;

namespace ValraVan.Storage.Abstractions;

public interface IDeadLetterStore
{
    Task AddAsync(DeadLetterMessage message, CancellationToken cancellationToken = default);
    Task AddBatchAsync(IEnumerable<DeadLetterMessage> messages, CancellationToken cancellationToken = default);
    Task<IEnumerable<DeadLetterMessage>> GetMessagesAsync(int limit = 100, DeadLetterReason? reason = null, CancellationToken cancellationToken = default);
    Task RetryAsync(string messageId, CancellationToken cancellationToken = default);
    Task MarkAsResolvedAsync(string messageId, string resolution, CancellationToken cancellationToken = default);
    Task CleanupResolvedAsync(TimeSpan olderThan, CancellationToken cancellationToken = default);
    Task<DeadLetterStatistics> GetStatisticsAsync(CancellationToken cancellationToken = default);
    Task<IEnumerable<DeadLetterMessage>> SearchAsync(string? messageType = null, DeadLetterReason? reason = null, DateTime? from = null, DateTime? until = null, int limit = 100, CancellationToken cancellationToken = default);
}
