/*
 * Tests the inbox item lifecycle. Each allowed transition raises exactly one event with a rising
 * LifecycleSequence, and invalid transitions or arguments throw without raising anything.
 */
using ValraVan.Domain.Inbox;
using ValraVan.Domain.Inbox.Events;

namespace ValraVan.Tests.Domain;

public class InboxAggregateTests
{
    private static InboxAggregate New() => InboxAggregate.Create(
        Guid.NewGuid(), "t1", "prime:42", "ticket",
        new RemoteSnapshot { Title = "t", Source = "prime" }, DateTime.UtcNow);

    [Fact]
    public void Transitions_raise_one_event_each_with_a_growing_sequence()
    {
        var agg = New();
        Assert.Equal(LocalStatus.New, agg.Lifecycle.Status);

        agg.Ack("u1");
        agg.Escalate(2, "u1", new EscalationDirective("gf", "team", "high", "look"));
        // An empty commenter is recorded as "system".
        agg.Comment("hi", "");
        agg.Resolve(InboxResolution.Done, null, "u1");

        var events = agg.DequeueEvents();
        // DequeueEvents returns the four events in order with sequences 1 to 4 and empties the
        // queue, so a second call returns nothing.
        Assert.Equal([1L, 2L, 3L, 4L], events.Select(e => e.LifecycleSequence));
        var esc = Assert.IsType<InboxAggregateEscalatedEvent>(events[1]);
        // The escalation goes from level 0, where a new item starts, to 2. Its target is taken
        // from the directive's second argument.
        Assert.Equal((0, 2, "team"), (esc.OldLevel, esc.NewLevel, esc.Target));
        Assert.Equal("system", Assert.IsType<InboxAggregateCommentedEvent>(events[2]).CommentedBy);
        // Done is resolved but reads back as Completed, because Done is a second name for the same
        // value.
        Assert.Equal(InboxResolution.Completed, agg.Lifecycle.Resolution);
        Assert.Empty(agg.DequeueEvents());
    }

    [Fact]
    public void Guards_reject_invalid_transitions_without_raising()
    {
        var agg = New();
        // Reopen on a new item, a whitespace-only comment and a negative level all throw. After a
        // Rejected resolution, Ack and a second Resolve also throw. Only the resolve event is
        // queued.
        Assert.Throws<InvalidLifecycleTransitionException>(() => agg.Reopen("why", "u1"));
        Assert.Throws<ArgumentException>(() => agg.Comment("  ", "u1"));
        Assert.Throws<ArgumentOutOfRangeException>(() => agg.Escalate(-1, "u1"));

        agg.Resolve(InboxResolution.Rejected, "no", "u1");
        Assert.Throws<InvalidLifecycleTransitionException>(() => agg.Ack("u1"));
        Assert.Throws<InvalidLifecycleTransitionException>(() => agg.Resolve(InboxResolution.Completed, null, "u1"));

        Assert.Single(agg.DequeueEvents());
    }
}
