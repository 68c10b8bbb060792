/*
 * An inbox comment event; author and text must be set at creation.
 */
namespace ValraVan.Domain.Inbox.Events;

public sealed record InboxAggregateCommentedEvent : InboxAggregateLifecycleDomainEvent
{
    public required string CommentedBy { get; init; }
    public required string Text { get; init; }
}
