/*
 * Event record for an inbox aggregate deferred by someone until a given time.
 */
namespace ValraVan.Domain.Inbox.Events;

public sealed record InboxAggregateDeferredEvent : InboxAggregateLifecycleDomainEvent
{
    public required string DeferredBy { get; init; }
    public required DateTime DeferredUntil { get; init; }
}
