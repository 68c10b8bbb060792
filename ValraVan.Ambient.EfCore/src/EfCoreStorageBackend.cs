namespace ValraVan.Ambient.EfCore;

using ValraVan.Storage.EfCore;
using ValraVan.Ambient.DataSource;
using Microsoft.Extensions.Logging;

/// <summary>
/// Represents a storage backend implementation using Entity Framework Core with support for transactions,
/// event sourcing, and outbox patterns.
/// </summary>
public class EfCoreStorageBackend(
    ValraVanDbContext context,
    ILogger<EfCoreStorageBackend> logger)
    : IStorageBackend<ValraVanDbContext>
{
    private readonly ValraVanDbContext _context = context ?? throw new ArgumentNullException(nameof(context));
    private readonly ILogger<EfCoreStorageBackend> _logger = logger ?? throw new ArgumentNullException(nameof(logger));

    /// <summary>
    /// Gets the unique identifier for the backend provider.
    /// </summary>
    public string BackendId => "efcore-postgres";

    /// <summary>
    /// Gets a value indicating whether the current backend supports transactional operations.
    /// </summary>
    public bool SupportsTransactions => true;

    /// <summary>
    /// Gets a value indicating whether the current implementation supports event sourcing capabilities.
    /// </summary>
    /// <remarks>Event sourcing enables capturing all changes to application state as a sequence of events.
    /// Consumers can use this property to determine if advanced event history and state reconstitution features are
    /// available.</remarks>
    public bool SupportsEventSourcing => true;

    /// <summary>
    /// Gets a value indicating whether the outbox transactional messaging pattern is supported.
    /// </summary>
    /// <remarks>Check this property before producing or relying on outbox-based message delivery to ensure
    /// that the outbox pattern can be used reliably within the current environment.</remarks>
    public bool SupportsOutbox => true;

    /// <summary>
    /// Gets the database context that serves as the underlying connection for object-relational mapping operations.
    /// </summary>
    public ValraVanDbContext Connection => this._context;

    /// <summary>
    /// Asynchronously determines whether the backend connection is available and healthy.
    /// </summary>
    /// <param name="cancellationToken">A token that can be used to cancel the asynchronous operation.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains <see langword="true"/> if the
    /// backend connection is healthy; otherwise, <see langword="false"/>.</returns>
    public async Task<bool> IsHealthyAsync(CancellationToken cancellationToken = default)
    {
        // Exceptions from CanConnectAsync, including cancellation, become false, so callers of
        // this method never see a throw.
        try
        {
            return await this._context.Database.CanConnectAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            this._logger.LogWarning(ex, "EF Core backend health check failed");
            return false;
        }
    }

    /// <summary>
    /// Begins a new database transaction asynchronously and returns an object that represents the backend transaction.
    /// </summary>
    /// <remarks>The returned transaction should be committed or rolled back to maintain data consistency.
    /// Failing to complete the transaction may result in locked resources or uncommitted changes. The cancellation token
    /// can be used to cancel the transaction attempt, but it does not guarantee that the transaction will be
    /// started.</remarks>
    /// <param name="cancellationToken">A token that can be used to cancel the asynchronous operation.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains an <see cref="IBackendTransaction"/>
    /// object representing the started transaction.</returns>
    public async Task<IBackendTransaction> BeginTransactionAsync(CancellationToken cancellationToken = default)
    {
        // This starts a transaction on the context's database. If the context already has one
        // open, EF Core throws rather than nesting.
        var transaction = await this._context.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // The wrapper owns the EF Core transaction from here on. Disposing it without a commit
        // leaves the work uncommitted.
        return new EfCoreBackendTransaction(transaction);
    }

    /// <summary>
    /// Releases all resources used by the connection asynchronously.
    /// </summary>
    /// <returns>A task that represents the asynchronous dispose operation.</returns>
    public ValueTask DisposeAsync()
    {
        // Disposing does nothing to the context, because the context is injected and owned
        // elsewhere. Repeated calls are harmless.
        GC.SuppressFinalize(this);
        return ValueTask.CompletedTask;
    }
}
