namespace ValraVan.SharedKernel;

/// <summary>
/// Base interface for domain events
/// </summary>
public interface IDomainEvent
{
    /// <summary>
    /// Unique identifier for this event
    /// </summary>
    string EventId { get; }

    /// <summary>
    /// When the event occurred
    /// </summary>
    DateTime OccurredAt { get; }

    /// <summary>
    /// Event type identifier (e.g., "ProcessStarted", "StepCompleted")
    /// </summary>
    string EventType { get; }

    /// <summary>
    /// Aggregate identifier this event belongs to
    /// </summary>
    string AggregateId { get; }

    /// <summary>
    /// Aggregate type (e.g., "Process", "TaskLibrary")
    /// </summary>
    string AggregateType { get; }

    /// <summary>
    /// Version for optimistic concurrency control
    /// </summary>
    int Version { get; }
}
