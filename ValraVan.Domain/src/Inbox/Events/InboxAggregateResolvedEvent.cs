/*
 * Event record for a resolved inbox aggregate: who resolved it, the resolution, and notes that may
 * be null.
 */
namespace ValraVan.Domain.Inbox.Events;

public sealed record InboxAggregateResolvedEvent : InboxAggregateLifecycleDomainEvent
{
    public required string ResolvedBy { get; init; }
    public required InboxResolution Resolution { get; init; }
    public string? Notes { get; init; }
}
