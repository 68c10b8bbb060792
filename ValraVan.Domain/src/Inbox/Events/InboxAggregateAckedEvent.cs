/*
 * Event record stating that an inbox aggregate was acknowledged, and by whom.
 */
namespace ValraVan.Domain.Inbox.Events;

public sealed record InboxAggregateAckedEvent : InboxAggregateLifecycleDomainEvent
{
    public required string AckedBy { get; init; }
}
