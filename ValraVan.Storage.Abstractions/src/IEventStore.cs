/*
 * Declares an append-and-read contract for domain events keyed by aggregate id. Each append
 * carries an expectedVersion with the events. Reads return EventEnvelope wrappers, selected by
 * aggregate and an optional version range, by event type and time window, or as a feed over every
 * event. The current version and existence of an aggregate can be queried separately.
 */
using ValraVan.SharedKernel;

namespace ValraVan.Storage.Abstractions;

public interface IEventStore
{
    Task AppendAsync(IDomainEvent domainEvent, long expectedVersion, CancellationToken cancellationToken = default);
    Task AppendBatchAsync(IEnumerable<IDomainEvent> events, long expectedVersion, CancellationToken cancellationToken = default);
    Task<IEnumerable<EventEnvelope>> GetEventsAsync(string aggregateId, CancellationToken cancellationToken = default);
    Task<IEnumerable<EventEnvelope>> GetEventsAsync(string aggregateId, long fromVersion, CancellationToken cancellationToken = default);
    Task<IEnumerable<EventEnvelope>> GetEventsAsync(string aggregateId, long fromVersion, long toVersion, CancellationToken cancellationToken = default);
    Task<IEnumerable<EventEnvelope>> GetEventsByTypeAsync(string eventType, DateTime? from = null, DateTime? until = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike the other reads, this one streams through IAsyncEnumerable, with batchSize defaulting
    /// to 100, so a full history need not be held in one collection.
    /// </summary>
    IAsyncEnumerable<EventEnvelope> GetAllEventsAsync(DateTime? from = null, DateTime? until = null, int batchSize = 100, CancellationToken cancellationToken = default);
    Task<long> GetAggregateVersionAsync(string aggregateId, CancellationToken cancellationToken = default);
    Task<bool> AggregateExistsAsync(string aggregateId, CancellationToken cancellationToken = default);
}
