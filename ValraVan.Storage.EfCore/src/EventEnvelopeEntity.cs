using System;

namespace ValraVan.Storage.EfCore;

/// <summary>
/// EF Core entity for event envelope persistence.
/// Stores envelope metadata as columns and event payload as JSON text.
/// The <see cref="Sequence"/> primary key is the storage-global ordering key.
/// </summary>
public class EventEnvelopeEntity
{
    /// <summary>
    /// Database-assigned sequence number (primary key).
    /// Storage-global ordering key.
    /// </summary>
    public long Sequence { get; set; }
    /// <summary>
    /// Identifier of the atomic commit this event belongs to. Nullable for
    /// rows written before commits were recorded.
    /// </summary>
    public long? CommitId { get; set; }
    /// <summary>
    /// Unique event identifier (GUID as string)
    /// </summary>
    public string Id { get; set; } = null!;
    /// <summary>
    /// Serialized event payload data (JSON text)
    /// </summary>
    public string EventData { get; set; } = null!;
    /// <summary>
    /// Aggregate identifier that owns the event
    /// </summary>
    public string AggregateId { get; set; } = null!;
    /// <summary>
    /// Type name of the aggregate
    /// </summary>
    public string AggregateType { get; set; } = null!;
    /// <summary>
    /// Type name of the event
    /// </summary>
    public string EventType { get; set; } = null!;
    /// <summary>
    /// Aggregate version sequence (zero-based)
    /// </summary>
    public long AggregateVersion { get; set; }
    /// <summary>
    /// When the event was stored (persisted timestamp)
    /// </summary>
    public DateTime StoredAt { get; set; }
    /// <summary>
    /// Additional metadata as JSON
    /// </summary>
    public string? MetadataJson { get; set; }
    /// <summary>
    /// Tenant identifier.
    /// </summary>
    public string? TenantId { get; set; }
    /// <summary>
    /// Schema version for event migration
    /// </summary>
    public int SchemaVersion { get; set; } = 1;
}
