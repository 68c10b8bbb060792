namespace ValraVan.Ambient.EfCore;

using ValraVan.Ambient.DataSource;
using Microsoft.EntityFrameworkCore.Storage;

/// <summary>
/// Provides a backend transaction implementation that operates on an Entity
/// Framework Core database transaction, enabling coordinated commit, rollback,
/// and resource cleanup for EF Core-backed operations.
/// </summary>
/// <remarks>Use this class to manage transactional semantics when working with EF Core data access in
/// environments that expect the IBackendTransaction abstraction. The transaction must be committed via <see
/// cref="CommitAsync"/> to persist changes; otherwise, pending operations are rolled back when the transaction is
/// disposed. This class is not thread-safe and should not be shared across multiple threads or contexts. Always dispose
/// of the transaction asynchronously to ensure proper resource release.</remarks>
public sealed class EfCoreBackendTransaction(IDbContextTransaction? transaction) : IBackendTransaction
{
    /// <summary>
    /// A null transaction fails here at construction rather than at the first commit or rollback,
    /// so every later call can use the field without a null check.
    /// </summary>
    private readonly IDbContextTransaction _transaction = transaction ?? throw new ArgumentNullException(nameof(transaction));
    private bool _disposed;

    /// <summary>
    /// Commits the current transaction asynchronously, persisting all changes made within its scope.
    /// </summary>
    /// <param name="cancellationToken">A token that can be used to cancel the commit operation if it is no longer needed.</param>
    /// <returns>A task that represents the asynchronous commit operation.</returns>
    public async Task CommitAsync(CancellationToken cancellationToken = default)
    {
        // Commit and rollback pass straight through and do not check the disposed flag, so calling
        // them after DisposeAsync reaches the already disposed EF Core transaction.
        await _transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Rolls back the transaction asynchronously, canceling any changes made within the current transaction scope.
    /// </summary>
    /// <param name="cancellationToken">A token to cancel the rollback operation if it is no longer needed.</param>
    /// <returns>A task that represents the asynchronous rollback operation.</returns>
    public async Task RollbackAsync(CancellationToken cancellationToken = default)
    {
        await _transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Releases all resources used by the transaction and rolls back uncommitted changes if they exist.
    /// </summary>
    /// <remarks>After calling DisposeAsync, the transaction is no longer usable. If changes were made but not
    /// committed, they are rolled back to maintain data consistency. This method should be called with await when using
    /// asynchronous transaction scopes.</remarks>
    /// <returns>A ValueTask that represents the asynchronous dispose operation.</returns>
    public async ValueTask DisposeAsync()
    {
        // Repeated DisposeAsync calls are no-ops; only the first one disposes the underlying EF
        // Core transaction.
        if (!_disposed)
        {
            await _transaction.DisposeAsync().ConfigureAwait(false);
            // The flag is set only after the await completes, so if disposal throws, a later call
            // tries again.
            _disposed = true;
        }
    }
}
