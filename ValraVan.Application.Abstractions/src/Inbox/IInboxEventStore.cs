/*
 * Declares the store an inbox uses to read an aggregate's events and to count them, with every
 * call scoped by inbox, tenant id and aggregate key.
 */
namespace ValraVan.Application.Abstractions.Inbox;

public interface IInboxEventStore
{
    Task<IReadOnlyList<Domain.Aggregates.AggregateEvent>> ReadSinceFirstEventAsync(
        Domain.Entities.Inbox inbox, string tenantId, string aggregateKey,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Counterpart to the full-stream read above, reading from the processed position instead.
    /// </summary>
    Task<IReadOnlyList<Domain.Aggregates.AggregateEvent>> ReadSinceLastProcessedAsync(
        Domain.Entities.Inbox inbox, string tenantId, string aggregateKey,
        CancellationToken cancellationToken = default);
    Task<long> TotalVolumeEventsAsync(
        Domain.Entities.Inbox inbox, string tenantId, string aggregateKey,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Counts come back as long values, separate from the event-list reads.
    /// </summary>
    Task<long> VolumeDeltaSinceCursorAsync(
        Domain.Entities.Inbox inbox, string tenantId, string aggregateKey,
        CancellationToken cancellationToken = default);
}
