namespace ValraVan.SharedKernel;

/// <summary>
/// Aggregate root with event sourcing support.
/// </summary>
public abstract class AggregateRoot<TKey> : Entity<TKey>, IAggregateRoot<TKey> where TKey : IEquatable<TKey>
{
    private readonly List<IDomainEvent> _uncommittedEvents = new();

    /// <summary>
    /// Current version of the aggregate (used in conjunction with event sourcing).
    /// </summary>
    public long Version { get; private set; }

    public bool IsDeleted { get; private set; }

    protected AggregateRoot()
    {
    }

    /// <summary>
    /// Returns the uncommitted domain events.
    /// </summary>
    /// <returns>We accept <c>IReadOnlyCollection</c> because we want to ensure the events are not modified directly.</returns>
    public IReadOnlyCollection<IDomainEvent> GetUncommittedEvents()
    {
        // This is a live read-only view, not a copy. A later ClearUncommittedEvents also empties
        // views already handed out, so copy first if needed.
        return _uncommittedEvents.AsReadOnly();
    }

    /// <summary>
    /// Clears the uncommitted domain events (idempotent).
    /// </summary>
    public void ClearUncommittedEvents()
    {
        _uncommittedEvents.Clear();
    }

    /// <summary>
    /// Applies a domain event and increments version.
    /// Used for event sourcing replay scenarios.
    /// </summary>
    public void LoadFromHistory(IEnumerable<IDomainEvent> events)
    {
        ArgumentNullException.ThrowIfNull(events);

        foreach (var @event in events)
        {
            // Replay applies state without recording it as uncommitted. Version grows by one per
            // event, on top of any snapshot version.
            Apply(@event);
            Version++;
            // The update time comes from the event's own OccurredAt, not from the current clock.
            MarkAsUpdated(@event.OccurredAt);
        }
    }

    /// <summary>
    /// Marks the aggregate as deleted (idempotent).
    /// </summary>
    public void MarkAsDeleted()
    {
        // No event is raised and Version is not changed. Repeat calls keep IsDeleted true.
        IsDeleted = true;
        MarkAsUpdated();
    }

    /// <summary>
    /// Adds a domain event to the collection and increments version.
    /// Automatically stamps AggregateId/AggregateType from the aggregate root.
    /// </summary>
    protected void AddDomainEvent(IDomainEvent domainEvent)
    {
        if (domainEvent is DomainEvent concreteEvent)
        {
            // Invariant culture keeps numeric ids free of locale formatting. A null Id stamps an
            // empty AggregateId.
            concreteEvent.AggregateId = Convert.ToString(Id, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
            concreteEvent.AggregateType = GetType().Name;
        }
        else if (string.IsNullOrEmpty(domainEvent?.AggregateId))
        {
            // A null event also reaches this throw, because its AggregateId reads as null.
            throw new InvalidOperationException($"IDomainEvent implementation '{domainEvent?.GetType().Name}' does not extend DomainEvent and has no AggregateId set. Either extend DomainEvent or set AggregateId before raising.");
        }

        _uncommittedEvents.Add(domainEvent);
        // One increment per recorded event: a snapshot at 10 followed by two raised events gives
        // 12.
        Version++;
        MarkAsUpdated();
    }

    /// <summary>
    /// Sets the version from snapshot (used when loading from persistence with snapshot).
    /// </summary>
    protected void SetVersionFromSnapshot(long version)
    {
        Version = version;
    }

    /// <summary>
    /// Applies a domain event to the aggregate state. Derived types may override.
    /// </summary>
    protected virtual void Apply(IDomainEvent domainEvent)
    {
    }

    /// <summary>
    /// Convenience: apply then record an uncommitted event (typical command pattern).
    /// </summary>
    protected void RaiseEvent(IDomainEvent @event)
    {
        // Apply runs first, so if it throws, nothing is recorded and Version is unchanged.
        Apply(@event);
        AddDomainEvent(@event);
    }
}

/// <summary>
/// Aggregate root with string-based identifier (ULID).
/// </summary>
public abstract class AggregateRoot : AggregateRoot<string>, IAggregateRoot
{
    /// <summary>
    /// Each instance gets a new Id unless an object initializer sets one.
    /// </summary>
    public override string Id { get; init; } = EntityId.New();

    protected AggregateRoot() 
    { 
    }
}
