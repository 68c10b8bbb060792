namespace ValraVan.Webhook.Contracts;

/// <summary>
/// One inbound webhook delivery as the gateway or webhook hub hands it on: the raw body bytes
/// plus the source it was verified against.
/// </summary>
public sealed record WebhookEvent
{
    /// <summary>Delivery id, used for dedup.</summary>
    public string WebhookId { get; init; } = string.Empty;

    /// <summary>Registration source id the delivery was verified against.</summary>
    public string SourceId { get; init; } = string.Empty;

    /// <summary>Plugin that owns the source (e.g. "github", "linear").</summary>
    public string? PluginKey { get; init; }

    /// <summary>Tenant the delivery is addressed to.</summary>
    public string? TenantId { get; init; }

    /// <summary>Vendor event type, when the sender names one.</summary>
    public string? EventType { get; init; }

    /// <summary>Request body exactly as received.</summary>
    public byte[] RawPayload { get; init; } = [];

    /// <summary>UTC receive time.</summary>
    public DateTime ReceivedAt { get; init; }
}
