/*
 * Event record for a reopened inbox aggregate, carrying who reopened it and why.
 */
namespace ValraVan.Domain.Inbox.Events;

public sealed record InboxAggregateReopenedEvent : InboxAggregateLifecycleDomainEvent
{
    public required string ReopenedBy { get; init; }
    public required string Reason { get; init; }
}
