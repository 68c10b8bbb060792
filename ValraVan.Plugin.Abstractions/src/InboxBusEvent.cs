using ValraVan.Inbox.Contracts;

namespace ValraVan.Plugin.Abstractions;

/// <summary>
/// An inbox event as delivered to <see cref="IInboxEventConsumer"/>s: one variant per inbox
/// contract event, each wrapping that event.
/// </summary>
public abstract record InboxBusEvent
{
    private InboxBusEvent() { }

    /// <summary>An item was emitted into the inbox.</summary>
    public sealed record Emitted(InboxItemEmitted Inner) : InboxBusEvent;

    /// <summary>An item's status changed.</summary>
    public sealed record StatusChanged(InboxItemStatusChanged Inner) : InboxBusEvent;
}
