namespace Dispatch.IO;

/// <summary>
/// One message persisted for later delivery, together with its delivery progress.
/// </summary>
public sealed class OutboxEntry
{
    /// <summary>Entry id.</summary>
    public Guid Id { get; set; }

    /// <summary>The message discriminator from <see cref="IMessageTypeRegistry"/>.</summary>
    public string MessageType { get; set; } = string.Empty;

    /// <summary>Explicit destinations; empty when the routes decide.</summary>
    public string[] Destinations { get; set; } = [];

    /// <summary>Gateways already delivered to, so a retry skips them.</summary>
    public string[] DispatchedGateways { get; set; } = [];

    /// <summary>The serialized message.</summary>
    public byte[] Payload { get; set; } = [];

    /// <summary>When the entry was written.</summary>
    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>When delivery completed.</summary>
    public DateTimeOffset? DispatchedAt { get; set; }

    /// <summary>End of the current claim; also the claim token.</summary>
    public DateTimeOffset? LockedUntil { get; set; }

    /// <summary>Delivery state.</summary>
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

    /// <summary>How long the entry may stay undelivered before it is dead-lettered; <c>null</c> for no limit.</summary>
    public TimeSpan? MaxAge { get; set; }

    /// <summary>See <see cref="IHasOrderingKey.OrderingKey"/>.</summary>
    public string? OrderingKey { get; set; }

    /// <summary>See <see cref="IHasOrderingKey.Sequence"/>.</summary>
    public long Sequence { get; set; }
}
