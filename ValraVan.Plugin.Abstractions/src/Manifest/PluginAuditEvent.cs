namespace ValraVan.Plugin.Abstractions.Manifest;

/// <summary>
/// One plugin lifecycle / access event ("service_granted", "consent_denied", ...). A default
/// <see cref="Timestamp"/> is taken as now.
/// </summary>
public sealed record PluginAuditEvent(
    string PluginName,
    string EventType,
    string? Details = null,
    DateTime Timestamp = default,
    string? UserId = null,
    string? TenantId = null)
{
    public DateTime Timestamp { get; init; } = Timestamp == default ? DateTime.UtcNow : Timestamp;
}
