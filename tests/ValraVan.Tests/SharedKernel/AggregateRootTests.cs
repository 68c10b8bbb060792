/*
 * Defines a minimal aggregate, Thing, whose only event Renamed sets its name, and uses it to check
 * AggregateRoot. Raising an event applies it, bumps Version, keeps it as uncommitted, and stamps
 * it with the aggregate's id and type name. Loading from history replays events to rebuild state
 * without keeping them as uncommitted.
 */
using ValraVan.SharedKernel;

namespace ValraVan.Tests.SharedKernel;

public class AggregateRootTests
{
    private sealed class Renamed : DomainEvent
    {
        public string Name { get; init; } = "";
    }

    private sealed class Thing : AggregateRoot
    {
        public string Name { get; private set; } = "";

        public void Rename(string name) => RaiseEvent(new Renamed { Name = name });

        protected override void Apply(IDomainEvent domainEvent)
        {
            // Only Renamed is handled; any other event leaves the state as it was.
            if (domainEvent is Renamed r) Name = r.Name;
        }
    }

    [Fact]
    public void Raised_events_are_applied_stamped_and_counted()
    {
        var thing = new Thing();
        thing.Rename("a");
        thing.Rename("b");

        Assert.Equal("b", thing.Name);
        Assert.Equal(2, thing.Version);
        var first = Assert.IsType<Renamed>(thing.GetUncommittedEvents().First());
        Assert.Equal(thing.Id, first.AggregateId);
        Assert.Equal(nameof(Thing), first.AggregateType);
        // The id is a 26-character string, and two new aggregates get different ids.
        Assert.Equal(26, thing.Id.Length);
        Assert.NotEqual(thing.Id, new Thing().Id);
    }

    [Fact]
    public void Replay_rebuilds_state_without_uncommitted_events_and_takes_time_from_the_events()
    {
        var at = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        // The id is set up front, so the replayed events belong to t1.
        var thing = new Thing { Id = "t1" };

        thing.LoadFromHistory([new Renamed { Name = "x", OccurredAt = at.AddHours(-1) }, new Renamed { Name = "y", OccurredAt = at }]);

        Assert.Equal("y", thing.Name);
        Assert.Equal(2, thing.Version);
        Assert.Empty(thing.GetUncommittedEvents());
        // UpdatedAt comes from the last replayed event's OccurredAt, not from the clock.
        Assert.Equal(at, thing.UpdatedAt);
    }
}
