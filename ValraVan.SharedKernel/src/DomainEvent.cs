using System.Collections.Concurrent;

namespace ValraVan.SharedKernel;

/// <summary>
/// Base class for domain events.
/// </summary>
/// <remarks>
/// Provides a default implementation for common event properties.
/// Extend this class to create concrete domain events with event sourcing support.
/// </remarks>
public abstract class DomainEvent : IDomainEvent
{
    public string EventId { get; init; } = Guid.NewGuid().ToString();

    /// <summary>
    /// When the event occurred. Defaults to current UTC time.
    /// </summary>
    public DateTime OccurredAt { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Event type identifier. Defaults to the type name.
    /// </summary>
    public string EventType { get; init; } = string.Empty;

    /// <summary>
    /// Aggregate ID - stamped by AggregateRoot.AddDomainEvent. Leave empty when building events.
    /// </summary>
    public string AggregateId { get; internal set; } = string.Empty;

    /// <summary>
    /// Aggregate type - stamped by AggregateRoot.AddDomainEvent. Leave empty when building events.
    /// </summary>
    public string AggregateType { get; internal set; } = string.Empty;

    /// <summary>
    /// Schema version for handling upgrades. Defaults to 1.
    /// </summary>
    public int Version { get; init; } = 1;

    protected DomainEvent()
    {
        // GetType() here returns the derived event type, so each concrete type is named once and
        // cached. An object initializer runs after this constructor and can override EventType.
        EventType = s_typeNames.GetOrAdd(GetType(), static t => t.Name);
    }

    /// <summary>
    /// Cached event type names per event type.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, string> s_typeNames = new();
}
