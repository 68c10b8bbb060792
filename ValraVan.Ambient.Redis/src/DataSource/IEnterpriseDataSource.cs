using Dispatch;
using ValraVan.SharedKernel;
using ValraVan.Storage.Abstractions;

namespace ValraVan.Ambient.DataSource;

/// <summary>Entity access of the data source: repositories, read projections and transactions.</summary>
public interface IEntityRepositories
{
    /// <summary>A read/write repository for <typeparamref name="T"/> on the primary backend.</summary>
    IRepository<T> GetRepository<T>() where T : class, IEntity;

    /// <summary>A read-only repository for <typeparamref name="T"/>.</summary>
    IReadRepository<T> GetProjection<T>() where T : class, IEntity;

    /// <summary>Starts a transaction on the primary backend; repositories of this data source take part in it.</summary>
    Task<IBackendTransaction> BeginTransactionAsync(CancellationToken cancellationToken = default);
}

/// <summary>Event sourcing side of the data source: the event store and the publisher of events.</summary>
public interface IEventSourcingBackend
{
    IEventStore EventStore { get; }
    IPublisher Publisher { get; }
}

/// <summary>Optional backends beside the primary one; null when not configured.</summary>
public interface IAuxiliaryBackends
{
    ISemanticStorageBackend? SemanticBackend { get; }
    ICacheStorageBackend? CacheBackend { get; }
}

/// <summary>Identity and health of the data source's backends.</summary>
public interface IDataSourceDiagnostics
{
    /// <summary>The <see cref="IStorageBackend.BackendId"/> of the primary backend.</summary>
    string PrimaryBackendId { get; }

    /// <summary>Health by backend name; a backend that is not configured has no entry.</summary>
    Task<Dictionary<string, bool>> CheckHealthAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// One data source joining relational entities, event sourcing and the optional semantic and cache
/// backends; each facet is also registered on its own.
/// </summary>
public interface IEnterpriseDataSource
    : IEntityRepositories, IEventSourcingBackend, IAuxiliaryBackends, IDataSourceDiagnostics, IAsyncDisposable
{
}
