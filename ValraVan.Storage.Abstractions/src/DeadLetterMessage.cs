/*
 * Holds a failed message with its origin, serialized payload, failure reason, attempt count and
 * error details, plus resolution fields that stay writable after creation.
 */
namespace ValraVan.Storage.Abstractions;

/// <summary>
/// Represents a message that has failed processing and was moved to dead letter storage
/// </summary>
public class DeadLetterMessage
{
    /// <summary>
    /// Each instance gets a fresh GUID string unless an id is given at initialization.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString();
    public string OriginalMessageId { get; init; } = string.Empty;
    public DeadLetterSource Source { get; init; }
    public string MessageData { get; init; } = string.Empty;
    public string MessageType { get; init; } = string.Empty;
    public DeadLetterReason Reason { get; init; }
    public int TotalAttempts { get; init; }
    public string LastError { get; init; } = string.Empty;
    public string? ExceptionDetails { get; init; }
    /// <summary>
    /// Has no default, so it stays DateTime.MinValue unless set.
    /// </summary>
    public DateTime OriginalTimestamp { get; init; }
    /// <summary>
    /// Defaults to the UTC time at construction.
    /// </summary>
    public DateTime DeadLetteredAt { get; init; } = DateTime.UtcNow;
    public IDictionary<string, object> Metadata { get; init; } = new Dictionary<string, object>();
    /// <summary>
    /// Resolution, its notes and its timestamp use set rather than init so they can be updated
    /// later; new messages start as Pending.
    /// </summary>
    public DeadLetterResolution Resolution { get; set; } = DeadLetterResolution.Pending;
    public string? ResolutionNotes { get; set; }
    public DateTime? ResolvedAt { get; set; }
    public string? CorrelationId { get; init; }
}
