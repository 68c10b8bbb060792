namespace ValraVan.Storage.Abstractions;

using System.Collections.Generic;
using ValraVan.SharedKernel;

/// <summary>
/// Interceptor that hooks into the write model transaction lifecycle.
/// Allows custom logic before/after SaveChanges and Commit operations.
/// Useful for audit logging, vector embedding generation, cache invalidation, etc.
/// </summary>
public interface ITransactionInterceptor
{
    /// <summary>
    /// Called before the transaction begins.
    /// </summary>
    /// <param name="context">The transaction context.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task OnBeforeTransactionAsync(TransactionContext context, CancellationToken cancellationToken = default);

    /// <summary>
    /// Called before SaveChanges is executed.
    /// Can be used to modify entities or validate before persistence.
    /// </summary>
    /// <param name="context">The transaction context.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>True to continue with save, false to cancel.</returns>
    Task<bool> OnBeforeCommitAsync(TransactionContext context, CancellationToken cancellationToken = default);

    /// <summary>
    /// Called after successful commit. Can be used for side effects like cache invalidation.
    /// </summary>
    /// <param name="context">The transaction context.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task OnAfterCommitAsync(TransactionContext context, CancellationToken cancellationToken = default);

    /// <summary>
    /// Called when a transaction is rolled back.
    /// </summary>
    /// <param name="context">The transaction context.</param>
    /// <param name="exception">The exception that caused the rollback.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task OnRollbackAsync(TransactionContext context, Exception exception, CancellationToken cancellationToken = default);

    /// <summary>
    /// Order in which interceptors are executed. Lower values execute first.
    /// </summary>
    int Order => 0;
}

/// <summary>
/// Context for transaction interception.
/// Contains information about the entities being saved.
/// </summary>
public class TransactionContext
{
    /// <summary>
    /// Unique identifier for this transaction.
    /// </summary>
    public string TransactionId { get; init; } = Guid.NewGuid().ToString();

    /// <summary>
    /// Timestamp when the transaction started.
    /// </summary>
    public DateTime StartedAt { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Collection of entities that have been changed in this transaction.
    /// </summary>
    public IReadOnlyList<IEntity> ChangedEntities { get; set; } = Array.Empty<IEntity>();

    /// <summary>
    /// Domain events to be published (after commit).
    /// </summary>
    public IReadOnlyList<IDomainEvent> DomainEvents { get; set; } = Array.Empty<IDomainEvent>();

    /// <summary>
    /// User ID if available from the execution context.
    /// </summary>
    public string? UserId { get; set; }

    /// <summary>
    /// Tenant ID if available from the execution context.
    /// </summary>
    public string? TenantId { get; set; }

    /// <summary>
    /// Correlation ID for distributed tracing.
    /// </summary>
    public string? CorrelationId { get; set; }

    /// <summary>
    /// Custom metadata that interceptors can add or read.
    /// </summary>
    public IDictionary<string, object?> Metadata { get; init; } = new Dictionary<string, object?>();
}
