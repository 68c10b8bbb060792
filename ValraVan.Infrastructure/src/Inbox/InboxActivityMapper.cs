using System.Text.Json;
using ValraVan.Storage.EfCore.Entities;
using ValraVan.Domain.Inbox;
using ValraVan.Domain.Inbox.Events;

namespace ValraVan.Infrastructure.Inbox;

/// <summary>
/// Turns ONE staged aggregate event into its operator-activity ledger row.
/// </summary>
public static class InboxActivityMapper
{
    /// <summary>
    /// Compact, camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public static InboxActivityEntity Map(InboxAggregateLifecycleDomainEvent evt, InboxAggregate aggregate)
    {
        // Each branch pairs an action name and an actor with an anonymous details object; the cast
        // to object gives every arm one tuple type.
        var (action, actor, details) = evt switch
        {
            InboxAggregateAckedEvent e => ("acked", e.AckedBy, (object)new { e.AckedBy, e.At }),
            InboxAggregateDeferredEvent e => ("deferred", e.DeferredBy, (object)new { e.DeferredBy, e.DeferredUntil }),
            InboxAggregateResolvedEvent e => ("resolved", e.ResolvedBy, (object)new { e.ResolvedBy, Resolution = e.Resolution.ToString(), e.Notes }),
            InboxAggregateReopenedEvent e => ("reopened", e.ReopenedBy, (object)new { e.ReopenedBy, e.Reason }),
            // Escalation and de-escalation are one event type; distinguish the two so the
            // activity ledger shows the direction instead of showing "escalated" either way.
            InboxAggregateEscalatedEvent e => (
                e.NewLevel >= e.OldLevel ? "escalated" : "deescalated",
                e.EscalatedBy,
                (object)new
                {
                    // Both levels are kept so the direction can be recomputed from the stored
                    // details.
                    e.EscalatedBy, e.OldLevel, e.NewLevel, e.Channel, e.Target, e.Priority, e.Note,
                }),
            InboxAggregateCommentedEvent e => ("commented", e.CommentedBy, (object)new { e.CommentedBy, e.Text }),
            _ => ("unknown", "system", (object)new { }),
        };

        // The tenant comes from the aggregate passed in, while the aggregate id and key come from
        // the event.
        return new InboxActivityEntity
        {
            Id = Guid.NewGuid(),
            TenantId = aggregate.TenantId,
            AggregateId = evt.AggregateId,
            AggregateKey = evt.AggregateKey,
            Source = (evt.Source ?? string.Empty).ToLowerInvariant(),
            Action = action,
            Actor = string.IsNullOrEmpty(actor) ? "system" : actor,
            ActorUserId = evt is InboxAggregateEscalatedEvent esc ? esc.EscalatorUserId : null,
            // The event's own instant, not the row's mint time.
            At = evt.At,
            // Which transition of THIS aggregate's lifecycle it was.
            LifecycleSequence = evt.LifecycleSequence,
            DetailsJson = JsonSerializer.Serialize(details, Json),
        };
    }
}
