namespace ValraVan.SharedKernel;

/// <summary>
/// Base entity: an identifier plus creation and last-update times (UTC).
/// </summary>
public abstract class Entity<TKey> : IEntity<TKey> where TKey : IEquatable<TKey>
{
    public virtual TKey Id { get; init; } = default!;

    /// <summary>Set from history by rebuilding factories, hence the protected setter.</summary>
    public DateTime CreatedAt { get; protected set; } = DateTime.UtcNow;

    public DateTime UpdatedAt { get; protected set; } = DateTime.UtcNow;

    DateTime IEntity<TKey>.CreatedAt { get => CreatedAt; init => CreatedAt = value; }

    public void MarkAsUpdated() => UpdatedAt = DateTime.UtcNow;

    public void MarkAsUpdated(DateTime timestamp) => UpdatedAt = timestamp;
}

/// <summary>
/// Entity with a string identifier (ULID).
/// </summary>
public abstract class Entity : Entity<string>, IEntity
{
    /// <summary>
    /// Each instance gets a new Id unless an object initializer sets one.
    /// </summary>
    public override string Id { get; init; } = EntityId.New();
}
