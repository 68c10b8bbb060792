/*
 * Declares a driver that works through inbox messages. Batch runs over pending and retryable
 * messages return int counts, and HandleAsync takes a single message. Cleanup and a move to
 * dead-letter storage are also offered, and the move is controlled by a maxRetries threshold.
 */
using ValraVan.SharedKernel;

namespace ValraVan.Storage.Abstractions;

public interface IInboxProcessor
{
    Task<int> ProcessPendingAsync(int limit = 100, CancellationToken cancellationToken = default);
    Task<int> ProcessRetryableAsync(int maxRetries = 3, int limit = 100, CancellationToken cancellationToken = default);
    Task HandleAsync(InboxMessage message, CancellationToken cancellationToken = default);
    Task<long> CleanupAsync(TimeSpan olderThan, CancellationToken cancellationToken = default);
    Task<int> MoveToDeadLetterAsync(int maxRetries = 3, CancellationToken cancellationToken = default);
}
