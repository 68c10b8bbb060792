using System.Linq.Expressions;
using ValraVan.SharedKernel;

namespace ValraVan.Storage.Abstractions;

/// <summary>Read access to entities of type <typeparamref name="T"/> keyed by <typeparamref name="TKey"/>.</summary>
public interface IReadRepository<T, TKey>
    where T : class, IEntity<TKey>
    where TKey : IEquatable<TKey>
{
    /// <summary>The first entity matching <paramref name="predicate"/>, or null when none does.</summary>
    Task<T?> FindOneAsync(Expression<Func<T, bool>> predicate, CancellationToken cancellationToken = default);
}

/// <summary>Read access to entities with a string id.</summary>
public interface IReadRepository<T> : IReadRepository<T, string>
    where T : class, IEntity
{
}

/// <summary>Read and write access to entities with a string id.</summary>
public interface IRepository<T> : IReadRepository<T>
    where T : class, IEntity
{
    /// <summary>Adds the entity and saves it.</summary>
    Task InsertAsync(T entity, CancellationToken cancellationToken = default);
}
