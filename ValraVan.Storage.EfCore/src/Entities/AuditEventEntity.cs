namespace ValraVan.Storage.EfCore.Entities;

/// <summary>
/// One row of the <c>audit_events</c> table: an audited action with its actor, resource and outcome.
/// Enum-valued fields are stored as their names.
/// </summary>
public class AuditEventEntity
{
    public string Id { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    public string Action { get; set; } = string.Empty;
    public string Outcome { get; set; } = string.Empty;
    public string ActorId { get; set; } = string.Empty;
    public string ActorType { get; set; } = string.Empty;
    public string? TenantId { get; set; }
    public string? SessionId { get; set; }
    public string ResourceType { get; set; } = string.Empty;
    public string? ResourceId { get; set; }
    public string? Source { get; set; }
    public string? Operation { get; set; }
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
    public long? DurationMs { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>Serialized metadata dictionary; null when the event had none.</summary>
    public string? MetadataJson { get; set; }
    public string? Description { get; set; }
}
