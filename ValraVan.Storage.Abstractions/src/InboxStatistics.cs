namespace ValraVan.Storage.Abstractions;

/// <summary>
/// Represents statistics about inbox messages.
/// </summary>
public record InboxStatistics
{
    /// <summary>
    /// Gets or sets the total count of pending messages.
    /// </summary>
    public long PendingCount { get; init; }

    /// <summary>
    /// Gets or sets the total count of processing messages.
    /// </summary>
    public long ProcessingCount { get; init; }

    /// <summary>
    /// Gets or sets the total count of processed messages.
    /// </summary>
    public long ProcessedCount { get; init; }

    /// <summary>
    /// Gets or sets the total count of failed messages.
    /// </summary>
    public long FailedCount { get; init; }

    /// <summary>
    /// Gets or sets the total count of all messages.
    /// </summary>
    public long TotalCount { get; init; }

    /// <summary>
    /// Gets or sets the oldest pending message timestamp.
    /// </summary>
    public DateTime? OldestPendingAt { get; init; }

    /// <summary>
    /// Gets or sets the most recent processed message timestamp.
    /// </summary>
    public DateTime? NewestProcessedAt { get; init; }
}
