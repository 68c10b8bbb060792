using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Dispatch.IO.Saga.EfCore;

/// <summary>
/// The optional durable <see cref="ISagaTombstoneStore"/>: a short-lived scope per operation
/// around a scoped <typeparamref name="TContext"/>, keeping the store stateless as a singleton.
/// Retention comes from <see cref="SagaSchedulerOptions.TombstoneRetention"/> (read from the same scope).
/// </summary>
/// <typeparam name="TContext">The application's durable context (provides <see cref="SagaTombstoneEntity"/>'s table).</typeparam>
public sealed class EfCoreSagaTombstoneStore<TContext> : ISagaTombstoneStore
    where TContext : DbContext
{
    /// <summary>
    /// Used when no SagaSchedulerOptions is registered or its TombstoneRetention is null.
    /// </summary>
    private static readonly TimeSpan DefaultRetention = TimeSpan.FromHours(1);

    private readonly IServiceScopeFactory _scopeFactory;

    /// <summary>Initializes a new instance of the <see cref="EfCoreSagaTombstoneStore{TContext}"/> class.</summary>
    /// <param name="scopeFactory">
    /// The factory that opens the short-lived scope each operation runs in — a singleton
    /// service may resolve it, so the store is registered as a singleton.
    /// </param>
    public EfCoreSagaTombstoneStore(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory
            ?? throw new ArgumentNullException(nameof(scopeFactory));
    }

    /// <inheritdoc />
    public async Task RecordAsync(string sagaName, string correlationId, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(sagaName);
        ArgumentException.ThrowIfNullOrEmpty(correlationId);

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<TContext>();
        // Optional service: GetService returns null instead of throwing when it is absent.
        var options = scope.ServiceProvider.GetService<SagaSchedulerOptions>();

        var retention = options?.TombstoneRetention ?? DefaultRetention;
        // Example: retention 1 h recorded at 10:00 UTC expires at 11:00 UTC.
        var expiresAt = DateTimeOffset.UtcNow + retention;

        // Refresh a live tombstone's window first; record only when none exists.
        var refreshed = await db.Set<SagaTombstoneEntity>()
            .Where(t => t.SagaName == sagaName && t.CorrelationId == correlationId)
            .ExecuteUpdateAsync(s => s.SetProperty(t => t.ExpiresAt, expiresAt), ct)
            .ConfigureAwait(false);

        if (refreshed > 0)
        {
            return;
        }

        db.Set<SagaTombstoneEntity>().Add(new SagaTombstoneEntity
        {
            SagaName = sagaName,
            CorrelationId = correlationId,
            ExpiresAt = expiresAt,
        });

        try
        {
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        }
        catch (DbUpdateException)
        {
            // A concurrent writer recorded the same tombstone between the refresh and the insert —
            // that is the desired outcome, so the conflicting write is swallowed.
            db.ChangeTracker.Clear();
        }
    }

    /// <inheritdoc />
    public async Task<bool> ExistsAsync(string sagaName, string correlationId, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(sagaName);
        ArgumentException.ThrowIfNullOrEmpty(correlationId);

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<TContext>();

        var tombstone = await db.Set<SagaTombstoneEntity>().AsNoTracking()
            .FirstOrDefaultAsync(
                t => t.SagaName == sagaName && t.CorrelationId == correlationId, ct)
            .ConfigureAwait(false);

        if (tombstone is null)
        {
            return false;
        }

        // Strictly greater: a tombstone whose expiry equals now already counts as gone.
        if (tombstone.ExpiresAt > DateTimeOffset.UtcNow)
        {
            return true;
        }

        // Lazy purge of an expired row found during the lookup.
        await db.Set<SagaTombstoneEntity>()
            .Where(t => t.SagaName == sagaName && t.CorrelationId == correlationId)
            .ExecuteDeleteAsync(ct)
            .ConfigureAwait(false);

        return false;
    }
}
