namespace ValraVan.Ambient.DataSource;

/// <summary>A storage backend of the ambient data source: what it supports and whether it is reachable.</summary>
public interface IStorageBackend : IAsyncDisposable
{
    /// <summary>Stable id of the backend (e.g. "redis", "qdrant", "efcore-postgres").</summary>
    string BackendId { get; }
    bool SupportsTransactions { get; }
    bool SupportsEventSourcing { get; }
    bool SupportsOutbox { get; }

    /// <summary>True when the backend answers; failures give false rather than throwing.</summary>
    Task<bool> IsHealthyAsync(CancellationToken cancellationToken = default);
}

/// <summary>A storage backend over a connection of type <typeparamref name="TConnection"/>.</summary>
public interface IStorageBackend<out TConnection> : IStorageBackend
{
    /// <summary>The underlying connection (e.g. the DbContext).</summary>
    TConnection Connection { get; }

    /// <summary>Starts a transaction on <see cref="Connection"/>.</summary>
    Task<IBackendTransaction> BeginTransactionAsync(CancellationToken cancellationToken = default);
}

/// <summary>A backend transaction; disposing it without <see cref="CommitAsync"/> leaves the work uncommitted.</summary>
public interface IBackendTransaction : IAsyncDisposable
{
    Task CommitAsync(CancellationToken cancellationToken = default);
    Task RollbackAsync(CancellationToken cancellationToken = default);
}
