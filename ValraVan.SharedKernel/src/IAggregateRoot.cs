namespace ValraVan.SharedKernel;

/// <summary>
/// Base interface for aggregate roots in the system
/// </summary>
public interface IAggregateRoot<TKey> : IEntity<TKey>
    where TKey : IEquatable<TKey>
{
    /// <summary>
    /// Version for optimistic concurrency control
    /// </summary>
    long Version { get; }

    /// <summary>
    /// Gets uncommitted domain events from this aggregate
    /// </summary>
    IReadOnlyCollection<IDomainEvent> GetUncommittedEvents();

    /// <summary>
    /// Clears uncommitted domain events
    /// </summary>
    void ClearUncommittedEvents();

    /// <summary>
    /// Loads the aggregate from domain events
    /// </summary>
    void LoadFromHistory(IEnumerable<IDomainEvent> events);

    /// <summary>
    /// Marks the aggregate as deleted
    /// </summary>
    void MarkAsDeleted();

    /// <summary>
    /// Gets whether the aggregate is deleted
    /// </summary>
    bool IsDeleted { get; }
}

/// <summary>
/// Aggregate root with a string identifier.
/// </summary>
public interface IAggregateRoot : IAggregateRoot<string>, IEntity
{
}
