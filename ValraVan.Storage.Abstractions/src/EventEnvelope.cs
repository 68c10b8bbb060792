namespace ValraVan.Storage.Abstractions;

/// <summary>
/// Envelope that wraps a domain event with storage and tracing metadata for persistence.
/// This abstraction is transport-agnostic and does not depend on any messaging libraries.
/// </summary>
public record EventEnvelope
{
    /// <summary>
    /// Global sequence assigned by the store when the event is first appended.
    /// 0 means not yet stored. Use this for catch-up subscriptions and projections.
    /// </summary>
    public long Sequence { get; init; } = 0L;
    
    /// <summary>
    /// Identifier of the store commit that produced this event, if available.
    /// </summary>
    public long? CommitId { get; init; }

    /// <summary>
    /// Unique identifier for this event instance.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString();


    /// <summary>
    /// Gets or sets the domain event being wrapped.
    /// </summary>
    public ValraVan.SharedKernel.IDomainEvent? Event { get; init; }
    /// <summary>
    /// Holds text kept beside the nullable Event object. It defaults to an empty string rather than
    /// null, so an envelope built without it still holds a non-null value. Being a string, it
    /// counts in the record's value equality by content. The Metadata dictionary counts by
    /// reference, so two envelopes with equal metadata entries in separate dictionaries still
    /// compare unequal.
    /// </summary>
    public string EventData { get; init; } = string.Empty;
    /// <summary>
    /// Gets or sets the unique identifier of the aggregate this event belongs to.
    /// </summary>
    public string AggregateId { get; init; } = string.Empty;

    /// <summary>
    /// Gets or sets the type name of the aggregate this event belongs to.
    /// </summary>
    public string AggregateType { get; init; } = string.Empty;

    /// <summary>
    /// Gets or sets the type name of the event.
    /// </summary>
    public string EventType { get; init; } = string.Empty;

    /// <summary>
    /// Gets or sets the version of the aggregate after applying this event.
    /// </summary>
    public long AggregateVersion { get; init; }

    /// <summary>
    /// Gets or sets the schema version for the event type.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;

    /// <summary>
    /// Gets or sets the timestamp when the event was stored.
    /// </summary>
    public DateTime StoredAt { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Gets or sets optional metadata associated with event persistence.
    /// </summary>
    public IDictionary<string, object> Metadata { get; init; } = new Dictionary<string, object>();
}
