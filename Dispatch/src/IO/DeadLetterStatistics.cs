namespace Dispatch.IO;

/// <summary>Dead-letter entry counts: open, and by resolution.</summary>
public sealed record DeadLetterStatistics(
    long PendingCount,
    long RetriedCount,
    long DiscardedCount,
    long ResolvedCount);
