namespace Dispatch.IO;

/// <summary>Entry counts of an outbox by <see cref="EntryStatus"/>.</summary>
public sealed record OutboxStatistics(
    long PendingCount,
    long ProcessingCount,
    long DispatchedCount,
    long FailedCount,
    long DeadLetterCount);
