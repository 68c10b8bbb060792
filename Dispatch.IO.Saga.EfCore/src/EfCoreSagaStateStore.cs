using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace Dispatch.IO.Saga.EfCore;

/// <summary>
/// An <see cref="ISagaStateStore{TState}"/> backed by an EF Core <see cref="DbContext"/>.
/// </summary>
/// <remarks>
/// <para>
/// State travels as a JSON blob in <c>SagaInstanceEntity.Data</c>, with the optimistic-
/// concurrency <c>Version</c> and the <see cref="ISagaState.IsComplete"/> flag kept as
/// queryable columns. A save is idempotent miss-is-insert: version <c>0</c> inserts the row
/// (a unique-index race surfaces as a <see cref="SagaConcurrencyException"/>); a higher
/// version performs a compare-and-set bulk update and, when the guard matches nothing, raises
/// <see cref="SagaConcurrencyException"/> for the caller's re-read-then-retry.
/// </para>
/// <para>
/// <b>Scoping.</b> The store is registered scoped by <see cref="SagaEfCoreServiceCollectionExtensions.AddDispatchSagaEfCoreState{TContext,TState}"/>
/// and takes its DbContext from the enclosing scope. The caller owns that scope and its
/// disposal. It holds a single DbContext and is not thread-safe for concurrent use.
/// </para>
/// </remarks>
/// <typeparam name="TState">The saga's state type.</typeparam>
public sealed class EfCoreSagaStateStore<TState> : ISagaStateStore<TState>
    where TState : class, ISagaState
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads, so the stored blob must stay
    /// readable under these same options.
    /// </summary>
    private static readonly JsonSerializerOptions s_json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Partition key for every query; renaming or moving TState orphans existing rows, because the
    /// key falls back to Name only when FullName is null.
    /// </summary>
    private static readonly string s_sagaType = typeof(TState).FullName ?? typeof(TState).Name;

    private readonly DbContext _db;

    /// <summary>Initializes a new instance of the <see cref="EfCoreSagaStateStore{TState}"/> class.</summary>
    /// <remarks>The owning scope must outlive the store; it is the caller's to dispose.</remarks>
    public EfCoreSagaStateStore(DbContext db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <inheritdoc />
    public async Task<TState?> LoadAsync(string correlationId, CancellationToken ct)
    {
        // Null or empty ids are rejected before any query runs.
        ArgumentException.ThrowIfNullOrEmpty(correlationId);

        // No tracking: the write path updates by key and version and never needs the loaded entity
        // attached.
        var entity = await _db.Set<SagaInstanceEntity>().AsNoTracking()
            .FirstOrDefaultAsync(e => e.SagaType == s_sagaType && e.CorrelationId == correlationId, ct)
            .ConfigureAwait(false);

        if (entity is null)
        {
            // A missing row is a normal result; callers treat null as a new instance and save it
            // with version 0.
            return null;
        }

        // Literal JSON null in Data is corrupt state, not a miss, so it throws rather than
        // returning null.
        var state = JsonSerializer.Deserialize<TState>(entity.Data, s_json)
            ?? throw new InvalidOperationException(
                $"Saga state for '{correlationId}' deserialized to null.");

        // The columns override whatever the blob holds, so a stale version serialized inside Data
        // never drives the guard.
        state.CorrelationId = correlationId;
        state.Version = entity.Version;
        return state;
    }

    /// <inheritdoc />
    public async Task SaveAsync(TState state, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentException.ThrowIfNullOrEmpty(state.CorrelationId);

        var expected = state.Version;
        // Checked so int.MaxValue throws OverflowException instead of wrapping to a negative
        // version that would break the guard.
        var next = checked(expected + 1);
        // Serialized before branching, so a serialization failure leaves the database untouched.
        var data = JsonSerializer.SerializeToUtf8Bytes(state, s_json);
        var now = DateTimeOffset.UtcNow;

        // Version 0 means never saved; the first write stores version 1, e.g. expected 0 gives
        // next 1.
        if (expected == 0)
        {
            _db.Set<SagaInstanceEntity>().Add(new SagaInstanceEntity
            {
                SagaType = s_sagaType,
                CorrelationId = state.CorrelationId,
                Version = next,
                IsComplete = state.IsComplete,
                Data = data,
                CreatedAt = now,
                UpdatedAt = now,
            });

            try
            {
                await _db.SaveChangesAsync(ct).ConfigureAwait(false);
            }
            catch (DbUpdateException ex)
            {
                // A concurrent insert of the same instance raced the unique index: the loser's
                // conflicting write surfaces as uniform concurrency. Clear the tracker so a
                // DbContext the caller reuses does not keep the failed insert.
                _db.ChangeTracker.Clear();
                // Any DbUpdateException is reported as a concurrency conflict, not only a
                // unique-key violation.
                throw new SagaConcurrencyException(
                    $"Saga instance '{state.CorrelationId}' of type '{s_sagaType}' already exists.", ex);
            }
        }
        else
        {
            // Compare-and-set in a single statement that bypasses the change tracker: the row
            // changes only if it still holds the version this state was read at.
            var affected = await _db.Set<SagaInstanceEntity>()
                .Where(e => e.SagaType == s_sagaType
                    && e.CorrelationId == state.CorrelationId
                    && e.Version == expected)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(e => e.Version, next)
                    .SetProperty(e => e.IsComplete, state.IsComplete)
                    .SetProperty(e => e.Data, data)
                    .SetProperty(e => e.UpdatedAt, now), ct)
                .ConfigureAwait(false);

            // Zero rows means another writer advanced the version or the row was deleted; both
            // report as a conflict.
            if (affected == 0)
            {
                throw new SagaConcurrencyException(
                    $"Saga instance '{state.CorrelationId}' of type '{s_sagaType}' was modified concurrently " +
                    $"(expected version {expected}).");
            }
        }

        // Only after the guarded write succeeds: a losing writer throws above without having
        // advanced the cached version, so its retry re-reads the authoritative version.
        state.Version = next;
    }

    /// <inheritdoc />
    public async Task DeleteAsync(string correlationId, CancellationToken ct)
    {
        // Deleting a missing instance affects no rows and does not throw.
        ArgumentException.ThrowIfNullOrEmpty(correlationId);

        await _db.Set<SagaInstanceEntity>()
            .Where(e => e.SagaType == s_sagaType && e.CorrelationId == correlationId)
            .ExecuteDeleteAsync(ct)
            .ConfigureAwait(false);
    }
}
