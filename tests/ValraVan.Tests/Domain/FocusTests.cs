/*
 * Tests the Focus aggregate. Its methods change state and also raise events, and Focus.FromEvents
 * can replay those events while Focus.FromSnapshot restores state directly. The tests check that a
 * replay of GetUncommittedEvents reproduces mode, items, stash, task states and version, and that
 * ClaimTask refuses invalid claims. They also check that finishing a phase or committing raises
 * integration events whose counts and stats come from the focus's contents.
 */
using ValraVan.Domain.Aggregates;
using ValraVan.Domain.Events;

namespace ValraVan.Tests.Domain;

public class FocusTests
{
    /// <summary>
    /// Shared setup: a new focus staged with empty text by "setter", carrying the given tasks as
    /// its task list.
    /// </summary>
    private static Focus Staged(params FocusTaskSnapshot[] tasks)
    {
        var focus = Focus.Create("f1", "find the leak", "agent-a");
        focus.Stage("", "setter", tasks.ToList());
        return focus;
    }

    [Fact]
    public void Replaying_the_raised_events_rebuilds_the_same_focus()
    {
        var focus = Staged(new FocusTaskSnapshot { Id = "t1", Description = "scan" });
        focus.AddItem("m1", FocusItemType.Memory, "note", distance: 0.2);
        focus.EvictItem("m1");
        focus.ClaimTask("t1", "agent-a");

        // Replays every event raised so far into a new instance under the same id. The events stay
        // readable afterwards, as the next line shows.
        var replayed = Focus.FromEvents("f1", focus.GetUncommittedEvents().ToList());

        Assert.All(focus.GetUncommittedEvents(), e => Assert.IsAssignableFrom<IFocusLifecycleEvent>(e));
        Assert.Equal(FocusMode.Exploring, replayed.Mode);
        Assert.Empty(replayed.Items);
        // Evicting m1 removes it from Items but keeps it under StashedItems, and the replay must
        // reproduce that move.
        Assert.Equal("m1", Assert.Single(replayed.StashedItems).Key);
        Assert.Equal(FocusTaskStatus.Claimed, replayed.TaskList!.Tasks[0].Status);
        Assert.Equal(focus.Version, replayed.Version);
    }

    [Fact]
    public void Replay_keeps_the_scene_setter_and_the_staged_text()
    {
        var focus = Focus.Create("f1", "draft", "agent-a");
        focus.Stage("find the leak", "setter", []);
        focus.AddTasks([new FocusTaskSnapshot { Id = "t1", Description = "scan" }]);

        var replayed = Focus.FromEvents("f1", focus.GetUncommittedEvents().ToList());

        // The replayed FocusText is the staged text rather than the "draft" given to Create, and
        // the setter survives the AddTasks event that follows.
        Assert.Equal(("setter", "find the leak"), (replayed.SceneSetterId, replayed.FocusText));
    }

    [Fact]
    public void ClaimTask_guards_missing_list_unknown_task_repeat_claim_and_open_dependency()
    {
        // A fresh focus has no task list, so any claim throws.
        Assert.Throws<InvalidOperationException>(() => Focus.Create("f", "x", "a").ClaimTask("t1", "a"));

        var focus = Staged(
            new FocusTaskSnapshot { Id = "t1", Description = "one" },
            new FocusTaskSnapshot { Id = "t2", Description = "two" });
        // Replaces t2 in place with a copy that depends on t1, creating an open dependency without
        // raising an event.
        focus.TaskList!.Tasks[1] = focus.TaskList.Tasks[1] with { DependsOn = ["t1"] };

        Assert.Throws<InvalidOperationException>(() => focus.ClaimTask("nope", "a"));
        // t2 is refused while t1 is unfinished. After t1 is claimed, a second claim on t1 by
        // another agent is refused too.
        Assert.Throws<InvalidOperationException>(() => focus.ClaimTask("t2", "a"));
        focus.ClaimTask("t1", "a");
        Assert.Throws<InvalidOperationException>(() => focus.ClaimTask("t1", "b"));
    }

    [Fact]
    public void Completing_the_last_task_of_a_phase_publishes_PhaseCompleted()
    {
        var focus = Staged(
            new FocusTaskSnapshot { Id = "t1", Description = "a", Phase = 1 },
            new FocusTaskSnapshot { Id = "t2", Description = "b", Phase = 1 },
            new FocusTaskSnapshot { Id = "t3", Description = "c", Phase = 2 });

        // Phase 1 has two tasks, so completing one raises no PhaseCompleted. Completing the second
        // raises it with phase 1 and TaskCount 2, while t3 in phase 2 stays open.
        focus.CompleteTask("t1", "a");
        Assert.DoesNotContain(focus.GetUncommittedEvents(), e => e is PhaseCompletedEvent);

        focus.CompleteTask("t2", "a");
        var phase = Assert.IsType<PhaseCompletedEvent>(focus.GetUncommittedEvents().Last());
        Assert.Equal((1, 2), (phase.Phase, phase.TaskCount));
        Assert.IsAssignableFrom<IFocusIntegrationEvent>(phase);
    }

    [Fact]
    public void Commit_snapshots_live_items_and_marks_the_focus_committed()
    {
        var focus = Focus.Create("f1", "x", "a");
        focus.AddItem("c1", FocusItemType.Cache, "c", distance: 0.2);
        focus.AddItem("e1", FocusItemType.Experience, "e", distance: 0.4);

        focus.Commit("lead", "digest");

        var committed = Assert.IsType<FocusCommittedEvent>(focus.GetUncommittedEvents().Last());
        Assert.IsAssignableFrom<IFocusIntegrationEvent>(committed);
        // The snapshot lists live items in the order they were added.
        Assert.Equal(["c1", "e1"], committed.Snapshot.Items.Select(i => i.Key));
        Assert.Equal((2, 1, 1), (committed.Snapshot.Stats.TotalItems, committed.Snapshot.Stats.CacheItems, committed.Snapshot.Stats.ExperienceItems));
        // The average is the mean of the live items' distances, (0.2 + 0.4) / 2 = 0.3, compared to
        // six decimal places.
        Assert.Equal(0.3, committed.Snapshot.Stats.AverageDistance, 6);
        Assert.Equal(FocusStatus.Committed, focus.Status);
        Assert.Equal(("lead", "digest"), (focus.CommittedBy, focus.DigestSummary));
    }

    [Fact]
    public void A_focus_restored_from_a_snapshot_keeps_its_agent_and_creation_time_into_the_commit()
    {
        var created = DateTime.UtcNow.AddHours(-2);
        // Restores the focus without any events, with tenant, agent and creation time passed by
        // name. The commit below must carry all three.
        var focus = Focus.FromSnapshot("f1", "f1", "x", FocusStatus.Active, FocusMode.Exploring, "setter", null, [], [],
            null, null, null, null, null, null, null, null, null, null, 5, tenantId: "t1", agentId: "agent-a", createdAt: created);

        focus.Commit("lead", "digest");

        var committed = Assert.IsType<FocusCommittedEvent>(focus.GetUncommittedEvents().Last());
        Assert.Equal(("agent-a", "t1"), (focus.AgentId, committed.Snapshot.TenantId));
        // FocusDuration is measured from the restored creation time two hours back, so it lands
        // between 2 and 2.1 hours.
        Assert.InRange(committed.Snapshot.Stats.FocusDuration, TimeSpan.FromHours(2), TimeSpan.FromHours(2.1));
    }

    [Fact]
    public void Memory_view_is_capped_while_the_lifetime_count_keeps_growing()
    {
        var focus = Focus.Create("f1", "x", "a");
        // The loop runs from 0 to the cap inclusive, which is one append past the cap. m5 is then
        // appended again with new content.
        for (var i = 0; i <= Focus.MaxMaterializedMemories; i++)
            focus.AppendMemory($"m{i}", "c", null, "agent", DateTime.UtcNow);
        focus.AppendMemory("m5", "again", null, "agent", DateTime.UtcNow);

        // The view holds only the cap and has dropped the oldest, m0, so m1 comes first.
        // MemoryCount ends at cap plus one, so the repeat of m5 replaced that entry's content
        // without adding to the count.
        Assert.Equal(Focus.MaxMaterializedMemories, focus.Memories.Count);
        Assert.Equal(Focus.MaxMaterializedMemories + 1, focus.MemoryCount);
        Assert.Equal("m1", focus.Memories[0].Id);
        Assert.Equal("again", focus.Memories.Single(m => m.Id == "m5").Content);
    }
}
