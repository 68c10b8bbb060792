namespace Dispatch.IO;

/// <summary>
/// One received message recorded for idempotent processing: a second delivery with the same
/// <see cref="IdempotencyKey"/> is turned away.
/// </summary>
public sealed class InboxEntry
{
    /// <summary>Entry id.</summary>
    public Guid Id { get; set; }

    /// <summary>Key that identifies a delivery; unique across the inbox.</summary>
    public string IdempotencyKey { get; set; } = string.Empty;

    /// <summary>The message discriminator from <see cref="IMessageTypeRegistry"/>.</summary>
    public string MessageType { get; set; } = string.Empty;

    /// <summary>The serialized message.</summary>
    public byte[] Payload { get; set; } = [];

    /// <summary>When the entry was received.</summary>
    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>When processing completed.</summary>
    public DateTimeOffset? ProcessedAt { get; set; }

    /// <summary>End of the current claim.</summary>
    public DateTimeOffset? LockedUntil { get; set; }

    /// <summary>Processing state.</summary>
    public EntryStatus Status { get; set; } = EntryStatus.Pending;

    /// <summary>Free-form headers carried with the message.</summary>
    public Dictionary<string, string>? Metadata { get; set; }

    /// <summary>Earliest time of the next attempt after a failure.</summary>
    public DateTimeOffset? RetryAfter { get; set; }

    /// <summary>Failed attempts so far.</summary>
    public int RetryCount { get; set; }

    /// <summary>Total attempts after which the entry is dead-lettered.</summary>
    public int MaxRetries { get; set; }

    /// <summary>The error of the last failed attempt.</summary>
    public string? LastError { get; set; }
}
