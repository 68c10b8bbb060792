namespace ValraVan.Ambient.EfCore;

using ValraVan.Storage.Abstractions;
using ValraVan.Storage.EfCore;
using ValraVan.Ambient.DataSource;
using ValraVan.SharedKernel;
using Dispatch;
using Microsoft.Extensions.Logging;

/// <summary>
/// Represents an enterprise data source that combines relational database access, event sourcing,
/// optional semantic and cache backends, and message publishing for comprehensive enterprise scenarios.
/// </summary>
/// <remarks>
/// <para>
/// Backend responsibility separation:
/// - Relational: Primary entity storage and transactions through EF Core
/// - Semantic: Optional semantic storage backend
/// - Cache: Optional performance enhancement layer (only if needed)
/// </para>
/// </remarks>
public class EfCoreEnterpriseDataSource(
    ValraVanDbContext context,
    IEventStore eventStore,
    IPublisher publisher,
    ILogger<EfCoreEnterpriseDataSource> logger,
    ISemanticStorageBackend? semanticBackend = null,
    ICacheStorageBackend? cacheBackend = null) : IEnterpriseDataSource
{
    private readonly ValraVanDbContext _context = context ?? throw new ArgumentNullException(nameof(context));
    /// <summary>
    /// This backend gets a no-op logger, so its own health-check warnings are discarded. The health
    /// check for this backend logs nothing through this class's logger either.
    /// </summary>
    private readonly EfCoreStorageBackend _backend = new(context, Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance.CreateLogger<EfCoreStorageBackend>());
    private readonly IEventStore _eventStore = eventStore ?? throw new ArgumentNullException(nameof(eventStore));
    private readonly IPublisher _publisher = publisher ?? throw new ArgumentNullException(nameof(publisher));
    private readonly ILogger<EfCoreEnterpriseDataSource> _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    private bool _disposed;

    /// <inheritdoc />
    public string PrimaryBackendId => this._backend.BackendId;

    /// <inheritdoc />
    public IEventStore EventStore => this._eventStore;

    /// <inheritdoc />
    public IPublisher Publisher => this._publisher;

    /// <summary>
    /// Gets the optional semantic storage backend.
    /// </summary>
    public ISemanticStorageBackend? SemanticBackend { get; } = semanticBackend;

    /// <summary>
    /// Gets the optional cache storage backend.
    /// Responsibility: Performance optimization when needed (deployment-dependent).
    /// </summary>
    public ICacheStorageBackend? CacheBackend { get; } = cacheBackend;

    /// <inheritdoc />
    public IRepository<T> GetRepository<T>() where T : class, IEntity
    {
        // Every call returns a new repository, but all of them share the single context, so their
        // changes are saved and tracked together.
        return new EfCoreRepository<T>(this._context);
    }

    /// <inheritdoc />
    public IReadRepository<T> GetProjection<T>() where T : class, IEntity
    {
        // The read-only projection uses the same repository type and context as GetRepository, so
        // reads see entities already tracked by that context.
        return new EfCoreRepository<T>(this._context);
    }

    /// <inheritdoc />
    public async Task<IBackendTransaction> BeginTransactionAsync(CancellationToken cancellationToken = default)
    {
        // The transaction is opened on the shared context, so repositories from this data source
        // take part in it.
        return await this._backend.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<Dictionary<string, bool>> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        // The "efcore" entry is always present. The storage backend catches its own failures and
        // reports false rather than throwing.
        var health = new Dictionary<string, bool>
        {
            ["efcore"] = await this._backend.IsHealthyAsync(cancellationToken).ConfigureAwait(false)
        };

        // Check optional backends if configured
        if (this.SemanticBackend is not null)
        {
            // A failing optional backend is recorded as false and logged, so one bad backend does
            // not abort the whole report.
            try
            {
                health["semantic"] = await this.SemanticBackend.IsHealthyAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                this._logger.LogWarning(ex, "Semantic backend health check failed");
                health["semantic"] = false;
            }
        }

        // A "semantic" or "cache" key appears only when that backend was supplied. A missing key
        // means the backend is not configured, not that it is unhealthy.
        if (this.CacheBackend is not null)
        {
            try
            {
                health["cache"] = await this.CacheBackend.IsHealthyAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                this._logger.LogWarning(ex, "Cache backend health check failed");
                health["cache"] = false;
            }
        }

        return health;
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        if (!this._disposed)
        {
            // Only the internal backend is disposed. The context, event store, publisher and
            // optional backends are passed in from outside and are left for their owner to
            // dispose.
            await this._backend.DisposeAsync().ConfigureAwait(false);
            this._disposed = true;
        }
    }
}
