/*
 * Stores domain events through Entity Framework Core and reads them back as envelopes. An append
 * first checks the caller's expected version against the highest stored AggregateVersion, then
 * gets global sequence numbers, then calls SaveChanges. If SaveChanges hits a unique-key
 * collision, it retries with newly allocated sequences. Events can be read per aggregate,
 * optionally within a version range, by event type within a StoredAt window, or streamed across
 * all events in Sequence order. All of these operations share one DbContext, so envelopes from a
 * failed append are detached from it before the exception leaves the store.
 */
using ValraVan.SharedKernel;
using ValraVan.Storage.Abstractions;
using Microsoft.EntityFrameworkCore;

namespace ValraVan.Storage.EfCore;

/// <summary>
/// IEventStore implementation using Entity Framework Core.
/// </summary>
public class EfCoreEventStore : IEventStore
{
    private readonly ValraVanDbContext _context;
    /// <summary>
    /// Used only when mapping stored entities back to envelopes. It is passed to the mapper even
    /// when null.
    /// </summary>
    private readonly IEventTypeRegistry? _eventTypeRegistry;
    /// <summary>
    /// When set, this alone decides whether a DbUpdateException counts as a unique-key collision.
    /// </summary>
    private readonly IProviderErrorDetector? _errorDetector;
    /// <summary>
    /// Supplies the TenantId stamped on each new envelope. When it is absent, TenantId stays null.
    /// </summary>
    private readonly ITenantStamp? _workspace;
    /// <summary>
    /// When absent, sequences come from MAX(Sequence) + 1 read through this context.
    /// </summary>
    private readonly IEventSequenceAllocator? _sequenceAllocator;

    // Bounded retry for SaveChanges unique-key collisions. When the retries are
    // exhausted, the original exception is rethrown.
    private const int MaxSequenceCollisionRetries = 5;

    /// <summary>
    /// Only the context is required. Each missing collaborator has a fallback elsewhere in this
    /// class.
    /// </summary>
    public EfCoreEventStore(
        ValraVanDbContext context,
        ValraVan.Storage.Abstractions.IEventTypeRegistry? eventTypeRegistry = null,
        IProviderErrorDetector? errorDetector = null,
        ValraVan.Storage.Abstractions.ITenantStamp? workspace = null,
        ValraVan.Storage.Abstractions.IEventSequenceAllocator? sequenceAllocator = null)
    {
        _context = context;
        _eventTypeRegistry = eventTypeRegistry;
        _errorDetector = errorDetector;
        _workspace = workspace;
        _sequenceAllocator = sequenceAllocator;
    }

    public Task AppendAsync(IDomainEvent domainEvent, long expectedVersion, CancellationToken cancellationToken = default)
    {
        return AppendBatchAsync(new[] { domainEvent }, expectedVersion, cancellationToken);
    }

    public async Task AppendBatchAsync(IEnumerable<IDomainEvent> events, long expectedVersion, CancellationToken cancellationToken = default)
    {
        // Materializes the events once, so the count, the first-element lookup and the envelope
        // loop all see the same items.
        var eventsList = events as IList<IDomainEvent> ?? events.ToList();
        // An empty batch returns before any query, so no version check runs.
        if (eventsList.Count == 0)
        {
            return;
        }

        // The version check and the version numbering both use the first event's aggregate.
        var aggregateId = eventsList[0].AggregateId;
        var aggregateType = eventsList[0].AggregateType;

        // Check for concurrency conflict
        var currentVersion = await GetAggregateVersionAsync(aggregateId, cancellationToken).ConfigureAwait(false);
        // The current version is the highest stored AggregateVersion, or 0 when the aggregate has
        // no events, so a new aggregate must be appended with expectedVersion 0.
        if (currentVersion != expectedVersion)
        {
            throw new ConcurrencyException(aggregateType, aggregateId, expectedVersion, currentVersion);
        }

        // Calculate versions and create envelopes. AggregateVersion is per-aggregate
        // and derived from the client-known expectedVersion — no DB roundtrip needed.
        // Sequence is allocated via AllocateSequencesAsync; under concurrent appenders
        // a unique-key collision retries with a refreshed sequence allocation so
        // concurrent writers do not surface as conflicts.
        var sequences = await AllocateSequencesAsync(eventsList.Count, cancellationToken).ConfigureAwait(false);
        var envelopes = new List<EventEnvelopeEntity>(eventsList.Count);
        for (int i = 0; i < eventsList.Count; i++)
        {
            // Versions continue from expectedVersion. For example, expectedVersion 3 with three
            // events gives versions 4, 5 and 6, paired with sequences[0..2].
            envelopes.Add(CreateEnvelope(eventsList[i], expectedVersion + i + 1, sequences[i]));
        }

        // This only starts tracking the envelopes as Added. Nothing is written until
        // SaveChangesAsync runs.
        await _context.Events.AddRangeAsync(envelopes, cancellationToken).ConfigureAwait(false);

        // Counts SaveChanges calls. With a limit of 5, at most five saves are tried before the
        // collision is rethrown.
        int attempt = 1;
        try
        {
            while (true)
            {
                try
                {
                    await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                    return;
                }
                catch (DbUpdateException ex) when (IsUniqueConstraintViolation(ex))
                {
                    // Distinguish a real concurrency conflict (another writer advanced the
                    // aggregate version past expectedVersion) from a sequence collision under
                    // concurrent appenders. Only the latter retries with a fresh sequence base.
                    var actualVersion = await GetAggregateVersionAsync(aggregateId, cancellationToken).ConfigureAwait(false);
                    // The failed insert wrote nothing, so a different stored version means another
                    // writer appended to this aggregate. That is reported as a concurrency
                    // conflict, not retried.
                    if (actualVersion != expectedVersion)
                    {
                        throw new ConcurrencyException(aggregateType, aggregateId, expectedVersion, actualVersion);
                    }

                    // On the fifth failed attempt the original DbUpdateException is rethrown, and
                    // the outer catch detaches the envelopes.
                    if (attempt >= MaxSequenceCollisionRetries)
                    {
                        throw;
                    }

                    // Reallocate sequences for the still-tracked envelopes before retrying.
                    var reseedSequences = await AllocateSequencesAsync(envelopes.Count, cancellationToken).ConfigureAwait(false);
                    for (int i = 0; i < envelopes.Count; i++)
                    {
                        envelopes[i].Sequence = reseedSequences[i];
                    }
                }

                attempt++;
            }
        }
        catch
        {
            // Runs for every failure path, including a concurrency conflict, cancellation and
            // exhausted retries. Detaching keeps a later SaveChanges on this shared context from
            // inserting the rejected envelopes.
            foreach (var envelope in envelopes)
            {
                _context.Entry(envelope).State = EntityState.Detached;
            }
            throw;
        }
    }

    /// <summary>
    /// Best-effort detection of unique-key violations. When the host has registered an
    /// <see cref="IProviderErrorDetector"/> it is consulted first; otherwise the store
    /// falls back to a substring match on the provider's error message.
    /// </summary>
    private bool IsUniqueConstraintViolation(DbUpdateException ex)
    {
        // The detector's answer is final, and the message matching below is skipped.
        if (_errorDetector is not null)
        {
            return _errorDetector.IsUniqueConstraintViolation(ex);
        }

        // Prefers the inner exception's message, since provider details are usually there. Any
        // message containing "duplicate" or "unique" in any case, or the literal 23505, counts as
        // a collision.
        var message = ex.InnerException?.Message ?? ex.Message;
        return message.Contains("duplicate", StringComparison.OrdinalIgnoreCase)
            || message.Contains("unique", StringComparison.OrdinalIgnoreCase)
            || message.Contains("23505", StringComparison.Ordinal);
    }

    public async Task<IEnumerable<EventEnvelope>> GetEventsAsync(string aggregateId, CancellationToken cancellationToken = default)
    {
        // Returns events in ascending AggregateVersion order. An unknown id yields an empty
        // sequence.
        var events = await _context.Events
            .Where(e => e.AggregateId == aggregateId)
            .OrderBy(e => e.AggregateVersion)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Rows are already loaded, but Select is lazy, so mapping runs each time the caller
        // enumerates the result.
        return events.Select(ToEnvelope);
    }

    public async Task<IEnumerable<EventEnvelope>> GetEventsAsync(string aggregateId, long fromVersion, CancellationToken cancellationToken = default)
    {
        // fromVersion is inclusive. For example, fromVersion 4 returns versions 4 and above.
        var events = await _context.Events
            .Where(e => e.AggregateId == aggregateId && e.AggregateVersion >= fromVersion)
            .OrderBy(e => e.AggregateVersion)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return events.Select(ToEnvelope);
    }

    public async Task<IEnumerable<EventEnvelope>> GetEventsAsync(string aggregateId, long fromVersion, long toVersion, CancellationToken cancellationToken = default)
    {
        // Both bounds are inclusive. When fromVersion is greater than toVersion, nothing is
        // returned.
        var events = await _context.Events
            .Where(e => e.AggregateId == aggregateId && e.AggregateVersion >= fromVersion && e.AggregateVersion <= toVersion)
            .OrderBy(e => e.AggregateVersion)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return events.Select(ToEnvelope);
    }

    public async Task<IEnumerable<EventEnvelope>> GetEventsByTypeAsync(string eventType, DateTime? from = null, DateTime? until = null, CancellationToken cancellationToken = default)
    {
        // Both time bounds are inclusive on StoredAt. Results are ordered by StoredAt, not by
        // Sequence.
        var query = _context.Events.Where(e => e.EventType == eventType);

        if (from.HasValue)
        {
            query = query.Where(e => e.StoredAt >= from.Value);
        }
        if (until.HasValue)
        {
            query = query.Where(e => e.StoredAt <= until.Value);
        }

        var events = await query.OrderBy(e => e.StoredAt).ToListAsync(cancellationToken).ConfigureAwait(false);

        return events.Select(ToEnvelope);
    }

    public async IAsyncEnumerable<EventEnvelope> GetAllEventsAsync(
        DateTime? from = null,
        DateTime? until = null,
        int batchSize = 100,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var query = _context.Events.AsQueryable();

        if (from.HasValue)
        {
            query = query.Where(e => e.StoredAt >= from.Value);
        }
        if (until.HasValue)
        {
            query = query.Where(e => e.StoredAt <= until.Value);
        }

        // Memory-efficient streaming enumeration
        await foreach (var entity in query.OrderBy(e => e.Sequence).AsAsyncEnumerable().WithCancellation(cancellationToken))
        {
            // AsAsyncEnumerable streams rows as they are read instead of buffering a list. This
            // keeps the context's query open until enumeration ends or is cancelled.
            yield return ToEnvelope(entity);
        }
    }

    public async Task<long> GetAggregateVersionAsync(string aggregateId, CancellationToken cancellationToken = default)
    {
        // The nullable cast makes Max return null for an aggregate with no rows. That null becomes
        // version 0 below.
        var maxVersion = await _context.Events
            .Where(e => e.AggregateId == aggregateId)
            .MaxAsync(e => (long?)e.AggregateVersion, cancellationToken)
            .ConfigureAwait(false);

        return maxVersion ?? 0;
    }

    public async Task<bool> AggregateExistsAsync(string aggregateId, CancellationToken cancellationToken = default)
    {
        // True as soon as at least one event exists for the id.
        return await _context.Events
            .AnyAsync(e => e.AggregateId == aggregateId, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Allocates `count` monotonic sequence numbers. If a host-registered
    /// <see cref="IEventSequenceAllocator"/> is present it is the
    /// source of truth; otherwise falls back to `MAX(Sequence) + 1`
    /// observed in this context.
    /// </summary>
    private async Task<IReadOnlyList<long>> AllocateSequencesAsync(int count, CancellationToken cancellationToken)
    {
        if (_sequenceAllocator is not null)
        {
            return await _sequenceAllocator.AllocateAsync(count, cancellationToken).ConfigureAwait(false);
        }

        // The fallback reads MAX(Sequence), or 0 when the table is empty, and adds 1. For example,
        // a max of 41 with count 3 gives 42, 43 and 44. Two appenders reading the same max get the
        // same numbers, which is the collision the retry loop handles.
        var next = (await _context.Events.MaxAsync(e => (long?)e.Sequence, cancellationToken).ConfigureAwait(false) ?? 0) + 1;
        var sequences = new long[count];
        for (int i = 0; i < count; i++)
        {
            sequences[i] = next + i;
        }
        return sequences;
    }

    /// <summary>
    /// Serializes with the event's runtime type so properties of the concrete event are included.
    /// Each envelope gets a new Guid id and the current UTC time as StoredAt.
    /// </summary>
    private EventEnvelopeEntity CreateEnvelope(IDomainEvent @event, long aggregateVersion, long sequence)
    {
        return new EventEnvelopeEntity
        {
            Sequence = sequence,
            Id = Guid.NewGuid().ToString(),
            EventData = System.Text.Json.JsonSerializer.Serialize(@event, @event.GetType()),
            AggregateId = @event.AggregateId,
            AggregateType = @event.AggregateType,
            EventType = @event.EventType,
            AggregateVersion = aggregateVersion,
            SchemaVersion = @event.Version,
            StoredAt = DateTime.UtcNow,
            TenantId = _workspace?.TenantId
        };
    }

    private EventEnvelope ToEnvelope(EventEnvelopeEntity entity)
    {
        // The registry may be null and is passed through unchanged.
        return EventEnvelopeMapper.ToEnvelope(entity, _eventTypeRegistry);
    }
}
