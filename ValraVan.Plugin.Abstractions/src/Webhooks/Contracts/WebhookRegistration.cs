namespace ValraVan.Webhook.Contracts;

/// <summary>
/// A webhook source: how deliveries for <see cref="SourceId"/> are authenticated and which
/// plugin and tenant they belong to. Stored one row per source id.
/// </summary>
public sealed class WebhookRegistration
{
    public string SourceId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string PluginKey { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;

    /// <summary>HMAC secret; empty for API-key sources.</summary>
    public string Secret { get; set; } = string.Empty;
    public string Algorithm { get; set; } = string.Empty;
    public string SignatureHeader { get; set; } = string.Empty;
    public string? TimestampHeader { get; set; }
    public int TimestampToleranceSec { get; set; }

    /// <summary>Shared key compared against <see cref="ApiKeyHeader"/> for API-key sources.</summary>
    public string? ApiKey { get; set; }
    public string? ApiKeyHeader { get; set; }
    public string? DeliveryIdHeader { get; set; }

    /// <summary>CIDR ranges allowed to deliver; null allows any.</summary>
    public string[]? AllowedIpRanges { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
