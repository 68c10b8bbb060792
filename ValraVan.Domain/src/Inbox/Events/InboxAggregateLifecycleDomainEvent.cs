/*
 * Shared base for inbox aggregate lifecycle events; `required` makes each creator of a derived
 * record set every common field.
 */
namespace ValraVan.Domain.Inbox.Events;

public abstract record InboxAggregateLifecycleDomainEvent
{
    public required Guid AggregateId { get; init; }
    public required string AggregateKey { get; init; }
    public required string Source { get; init; }
    public required long LifecycleSequence { get; init; }
    public required DateTime At { get; init; }
}
