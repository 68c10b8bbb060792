namespace ValraVan.Storage.Abstractions;

/// <summary>
/// A message received into the inbox; its Id is the idempotency key.
/// </summary>
public class InboxMessage
{
    public string Id { get; init; } = Guid.NewGuid().ToString();
    public string MessageType { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    public string MessageData { get; init; } = string.Empty;
    public string? CorrelationId { get; init; }
    public InboxStatus Status { get; set; } = InboxStatus.Pending;
    /// <summary>Failed attempts so far.</summary>
    public int RetryCount { get; set; }
    /// <summary>Failed attempts after which the message is marked Failed.</summary>
    public int MaxRetries { get; set; } = 3;
    public string? LastError { get; set; }
    public DateTime? LastAttemptAt { get; set; }
    /// <summary>Earliest time of the next attempt; null means at once.</summary>
    public DateTime? RetryAfter { get; set; }
    public DateTime? ProcessedAt { get; set; }
}
