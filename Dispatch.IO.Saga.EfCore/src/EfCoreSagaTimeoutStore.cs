using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Dispatch.IO.Saga.EfCore;

/// <summary>
/// The durable EF Core <see cref="ISagaTimeoutStore"/>: a short-lived scope is opened
/// <b>per operation</b> around a scoped <typeparamref name="TContext"/>, so the store carries
/// no open context outside the <c>using</c> of that operation.
/// </summary>
/// <typeparam name="TContext">The application's durable context (provides <see cref="SagaTimeoutEntity"/>'s table).</typeparam>
public sealed class EfCoreSagaTimeoutStore<TContext> : ISagaTimeoutStore
    where TContext : DbContext
{
    /// <summary>
    /// Must match the options Rehydrate reads with, since both directions share this field.
    /// </summary>
    private static readonly JsonSerializerOptions s_json = new(JsonSerializerDefaults.Web);

    private readonly IServiceScopeFactory _scopeFactory;

    /// <summary>Initializes a new instance of the <see cref="EfCoreSagaTimeoutStore{TContext}"/> class.</summary>
    /// <param name="scopeFactory">
    /// The factory that opens the short-lived scope each operation runs in — a singleton
    /// service may resolve it, so the store is registered as a singleton.
    /// </param>
    public EfCoreSagaTimeoutStore(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory
            ?? throw new ArgumentNullException(nameof(scopeFactory));
    }

    /// <inheritdoc />
    public async Task ScheduleAsync(SagaTimeout timeout, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(timeout);

        // The scope and its context are disposed at method exit, so no context outlives the call.
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<TContext>();

        db.Set<SagaTimeoutEntity>().Add(new SagaTimeoutEntity
        {
            Id = timeout.Id,
            SagaName = timeout.SagaName,
            CorrelationId = timeout.CorrelationId,
            DueAt = timeout.DueAt,
            MessageType = timeout.MessageType.AssemblyQualifiedName
                ?? timeout.MessageType.FullName
                ?? timeout.MessageType.Name,
            Message = JsonSerializer.SerializeToUtf8Bytes(timeout.Message, timeout.MessageType, s_json),
        });

        // A duplicate Id fails here with the provider's key violation; it is not handled as an
        // idempotent repeat.
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<SagaTimeout>> ClaimDueAsync(
        DateTimeOffset now, int batchSize, CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<TContext>();

        var timeouts = db.Set<SagaTimeoutEntity>();

        // Each delete is itself the claim: the single-delete commit succeeds for exactly one
        // claimer. A candidate another replica already claimed simply deletes zero rows here.
        var candidates = await timeouts.AsNoTracking()
            .Where(t => t.DueAt <= now)
            .OrderBy(t => t.DueAt)
            .Take(batchSize)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        var claimed = new List<SagaTimeout>(candidates.Count);
        foreach (var candidate in candidates)
        {
            var deleted = await timeouts
                .Where(t => t.Id == candidate.Id)
                .ExecuteDeleteAsync(ct)
                .ConfigureAwait(false);
            // Only a delete that removed the row counts as ours; zero means another claimer got it
            // first.
            if (deleted == 1)
            {
                try
                {
                    claimed.Add(Rehydrate(candidate));
                }
                catch (Exception)
                {
                    // A claimed row that cannot be read is already deleted, so its timeout is lost
                    // for good; the rest of the batch is still handed out.
                }
            }
        }

        return claimed;
    }

    /// <inheritdoc />
    public async Task CancelAsync(string sagaName, string correlationId, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(sagaName);
        ArgumentException.ThrowIfNullOrEmpty(correlationId);

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<TContext>();

        await db.Set<SagaTimeoutEntity>()
            .Where(t => t.SagaName == sagaName && t.CorrelationId == correlationId)
            .ExecuteDeleteAsync(ct)
            .ConfigureAwait(false);
    }

    private static SagaTimeout Rehydrate(SagaTimeoutEntity e)
    {
        // Throws when the type no longer resolves, e.g. after an assembly rename or version
        // change.
        var type = Type.GetType(e.MessageType, throwOnError: false)
            ?? throw new InvalidOperationException(
                $"Cannot resolve saga timeout message type '{e.MessageType}'. " +
                "The defining assembly may have changed.");

        var message = JsonSerializer.Deserialize(e.Message, type, s_json)
            ?? throw new InvalidOperationException(
                $"Saga timeout message for instance '{e.CorrelationId}' deserialized to null.");

        return new SagaTimeout
        {
            Id = e.Id,
            SagaName = e.SagaName,
            CorrelationId = e.CorrelationId,
            DueAt = e.DueAt,
            MessageType = type,
            Message = message,
        };
    }
}
