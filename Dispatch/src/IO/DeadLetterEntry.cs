namespace Dispatch.IO;

/// <summary>
/// A message given up on, kept for an operator to retry, discard or resolve.
/// </summary>
public sealed class DeadLetterEntry
{
    /// <summary>Entry id.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Id of the outbox or inbox entry the message came from.</summary>
    public Guid OriginalMessageId { get; set; }

    /// <summary>The message discriminator.</summary>
    public string MessageType { get; set; } = string.Empty;

    /// <summary>The serialized message.</summary>
    public byte[] Payload { get; set; } = [];

    /// <summary>Where the message was dead-lettered, e.g. <c>outbox</c>.</summary>
    public string Source { get; set; } = string.Empty;

    /// <summary>Short reason, e.g. <c>max-retries</c>.</summary>
    public string Reason { get; set; } = string.Empty;

    /// <summary>Delivery attempts made.</summary>
    public int TotalAttempts { get; set; }

    /// <summary>The last delivery error.</summary>
    public string? LastError { get; set; }

    /// <summary>When the entry was dead-lettered.</summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>When an operator settled it; <c>null</c> while open.</summary>
    public DateTimeOffset? ResolvedAt { get; set; }

    /// <summary>How it was settled; <c>null</c> while open.</summary>
    public DeadLetterResolution? Resolution { get; set; }

    /// <summary>Operator notes.</summary>
    public string? ResolutionNotes { get; set; }
}
