namespace ValraVan.SharedKernel;

/// <summary>
/// Base interface for all entities in the system
/// </summary>
public interface IEntity<TKey> where TKey : IEquatable<TKey>
{
    /// <summary>
    /// Unique identifier for the entity
    /// </summary>
    TKey Id { get; init; }

    /// <summary>
    /// When the entity was created
    /// </summary>
    DateTime CreatedAt { get; init; }

    /// <summary>
    /// When the entity was last updated
    /// </summary>
    DateTime UpdatedAt { get; }

    /// <summary>
    /// Marks the entity as updated
    /// </summary>
    void MarkAsUpdated();

    /// <summary>
    /// Marks the entity as updated with a specific timestamp
    /// </summary>
    void MarkAsUpdated(DateTime timestamp);
}

/// <summary>
/// Entity with a string identifier.
/// </summary>
public interface IEntity : IEntity<string>
{
}
