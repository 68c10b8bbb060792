/*
 * Unit tests of the CollectiveOperation aggregate and GoalMath with no handlers or storage
 * involved. Operations are launched, elected and approved directly. Outcomes and predicate results
 * are then folded in, and the tests check status, member standings and uncommitted events.
 * FromHistory replay is checked to rebuild the same state from those events.
 */
using ValraVan.CollectiveOps.Abstractions;

namespace ValraVan.Tests.CollectiveOps;

public class CollectiveOperationTests
{
    /// <summary>
    /// Every member is placed in tenant t1, the same tenant as the operation.
    /// </summary>
    private static MemberRef M(string id) => new("crm", "Deal", id, "t1");

    /// <summary>
    /// Runs one approval round by alice over all the members so that outcomes can be recorded;
    /// threshold is the achieved fraction the goal needs.
    /// </summary>
    private static CollectiveOperation Launch(double threshold = 1.0, DateTimeOffset? deadline = null, params string[] members)
    {
        var op = CollectiveOperation.Launch("op1", "t1", new LifecycleActionRef("s1", "close"),
            new Goal(null, threshold, deadline, null));
        op.Elect(members.Select(M).ToList());
        op.Approve(members, "alice");
        return op;
    }

    /// <summary>
    /// Builds an outcome with no detail; attempt defaults to 1.
    /// </summary>
    private static MemberOutcome Out(string id, MemberActionOutcomeKind kind, int attempt = 1) => new(id, kind, null, attempt);

    [Fact]
    public void Folded_outcomes_reach_the_goal_once_and_replays_are_ignored()
    {
        var op = Launch(0.5, null, "a", "b");

        op.RecordOutcomes([Out("a", MemberActionOutcomeKind.Applied)]);
        Assert.Equal(CollectiveOpStatus.GoalReached, op.Status);
        var events = op.GetUncommittedEvents().Count;

        // A second outcome for "a" and one for the unknown "zz" change nothing: no new events, and
        // "a" keeps Applied.
        op.RecordOutcomes([Out("a", MemberActionOutcomeKind.Failed), Out("zz", MemberActionOutcomeKind.Applied)]);
        Assert.Equal(events, op.GetUncommittedEvents().Count);
        Assert.Equal(MemberActionOutcomeKind.Applied, op.Members["a"].Outcome);

        // Replaying the uncommitted events must give the same status, the same ApprovalSeq of 1
        // and the same member outcome.
        var replayed = CollectiveOperation.FromHistory("op1", op.GetUncommittedEvents());
        Assert.Equal((CollectiveOpStatus.GoalReached, 1), (replayed.Status, replayed.ApprovalSeq));
        Assert.Equal(MemberActionOutcomeKind.Applied, replayed.Members["a"].Outcome);
    }

    [Fact]
    public void Done_action_contradicted_by_its_predicate_diverges_then_regresses()
    {
        var op = Launch(1.0, null, "a");

        // NoOp counts as done, but a false predicate contradicts it, so "a" diverges, status stays
        // Active at threshold 1.0, and "a" is listed for re-evaluation.
        op.RecordOutcomesWithPredicate([Out("a", MemberActionOutcomeKind.NoOp)], [new MemberPredicateResult("a", false)]);
        Assert.True(GoalMath.IsDiverged(op.Members["a"]));
        Assert.Contains(op.GetUncommittedEvents(), e => e is MembersDiverged d && d.MemberIds.SequenceEqual(["a"]));
        Assert.Equal(CollectiveOpStatus.Active, op.Status);
        Assert.Equal(["a"], op.MembersNeedingReevaluation().Select(m => m.EntityId));

        op.ReevaluatePredicates([new MemberPredicateResult("a", true)]);
        Assert.Equal(CollectiveOpStatus.GoalReached, op.Status);

        // Flipping the predicate back to false after the goal was reached raises MembersRegressed.
        op.ReevaluatePredicates([new MemberPredicateResult("a", false)]);
        Assert.Contains(op.GetUncommittedEvents(), e => e is MembersRegressed);
    }

    [Fact]
    public void A_closed_operation_stays_closed_when_late_results_reach_the_goal()
    {
        var op = Launch(1.0, null, "a", "b");
        op.Close("done");

        op.RecordOutcomes([Out("a", MemberActionOutcomeKind.Applied), Out("b", MemberActionOutcomeKind.NoOp)]);
        Assert.Equal(CollectiveOpStatus.Closed, op.Status);

        // After close, neither late outcomes nor predicate flips reopen the operation or emit
        // GoalReached.
        op.RecordOutcomesWithPredicate([], [new MemberPredicateResult("a", false)]);
        op.ReevaluatePredicates([new MemberPredicateResult("a", true)]);
        Assert.Equal(CollectiveOpStatus.Closed, op.Status);
        Assert.DoesNotContain(op.GetUncommittedEvents(), e => e is GoalReached);
    }

    /// <summary>
    /// Applied or NoOp counts as achieved unless the predicate is NotSatisfied, in which case it
    /// diverges; Failed counts as achieved only when the predicate is Satisfied.
    /// </summary>
    [Theory]
    [InlineData(MemberActionOutcomeKind.Applied, PredicateState.Unknown, true, false)]
    [InlineData(MemberActionOutcomeKind.NoOp, PredicateState.Unknown, true, false)]
    [InlineData(MemberActionOutcomeKind.Applied, PredicateState.NotSatisfied, false, true)]
    [InlineData(MemberActionOutcomeKind.Failed, PredicateState.Unknown, false, false)]
    [InlineData(MemberActionOutcomeKind.Failed, PredicateState.Satisfied, true, false)]
    public void Achieved_and_diverged_follow_outcome_and_predicate(MemberActionOutcomeKind kind, PredicateState predicate, bool achieved, bool diverged)
    {
        var s = new MemberStanding(M("a"), kind, predicate, null, 1);
        Assert.Equal((achieved, diverged), (GoalMath.IsAchieved(s), GoalMath.IsDiverged(s)));
    }

    [Fact]
    public void Re_election_keeps_members_with_an_outcome_and_drops_idle_ones()
    {
        var op = Launch(1.0, null, "a", "b");
        op.RecordOutcomes([Out("a", MemberActionOutcomeKind.Failed)]);

        // "a" has a Failed outcome and is kept, idle "b" is dropped, and "c" is added.
        op.ReElect([M("c")]);

        Assert.Equal(["a", "c"], op.Members.Keys.Order());
    }

    [Fact]
    public void Sla_breach_is_raised_once_and_not_when_the_goal_was_met_in_time()
    {
        // The deadline is already a minute past, so the first evaluation breaches.
        var deadline = DateTimeOffset.UtcNow.AddMinutes(-1);
        var late = Launch(1.0, deadline, "a");
        Assert.True(late.EvaluateSla(DateTimeOffset.UtcNow));
        // The second evaluation returns false, so a breach is reported only once.
        Assert.False(late.EvaluateSla(DateTimeOffset.UtcNow));

        var onTime = Launch(1.0, DateTimeOffset.UtcNow.AddMinutes(5), "a");
        onTime.RecordOutcomes([Out("a", MemberActionOutcomeKind.Applied)]);
        // The goal was reached before the deadline, so evaluating after the deadline raises no
        // breach.
        Assert.False(onTime.EvaluateSla(DateTimeOffset.UtcNow.AddMinutes(10)));
    }
}
