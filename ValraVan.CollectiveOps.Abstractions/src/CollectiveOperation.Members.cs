using System;
using System.Linq;
using System.Collections.Generic;
using ValraVan.SharedKernel;

namespace ValraVan.CollectiveOps.Abstractions;

public sealed partial class CollectiveOperation
{
    private readonly Dictionary<string, MemberStanding> _members = new(StringComparer.Ordinal);
    public IReadOnlyDictionary<string, MemberStanding> Members => _members;

    public void Elect(IReadOnlyList<MemberRef> members)
    {
        if (members.Count == 0) return;                     // idempotent local no-op
        RaiseEvent(new MembersElected(members));
    }

    /// <summary>
    /// Record a subset approval round. Seq strictly increases per round; each approved member's
    /// attempt is set to the round Seq. Returns the round Seq.
    /// </summary>
    public int Approve(IReadOnlyList<string> memberIds, string actor)
    {
        // The round number is the current watermark plus one, and ApprovalSeq is updated when the
        // event is applied, so the return value is the new round.
        RaiseEvent(new SubsetApproved(ApprovalSeq + 1, memberIds, actor));
        return ApprovalSeq;
    }

    /// <summary>
    /// Fold member outcomes. Only strictly-newer outcomes per current standing
    /// ever pass; anything else is a silent no-op (no event).
    /// </summary>
    public void RecordOutcomes(IReadOnlyList<MemberOutcome> outcomes)
        => RecordOutcomesWithPredicate(outcomes, Array.Empty<MemberPredicateResult>());

    /// <summary>
    /// Fold member outcomes AND member predicate results in one pass. GoalReached is raised
    /// only when the goal is newly reached.
    /// </summary>
    public void RecordOutcomesWithPredicate(
        IReadOnlyList<MemberOutcome> outcomes,
        IReadOnlyList<MemberPredicateResult> predicates)
    {
        // Unknown member ids are dropped, and an outcome must carry an attempt above the last
        // folded one, so replays and stale reports of an earlier round are ignored.
        var fresh = outcomes.Where(o => _members.TryGetValue(o.MemberId, out var s) && o.Attempt > s.LastFoldedAttempt).ToList();
        // A predicate passes only if it changes the member's current state; repeating the same
        // answer raises no event.
        var pfresh = predicates.Where(p => _members.TryGetValue(p.MemberId, out var s)
            && (p.Satisfied ? PredicateState.Satisfied : PredicateState.NotSatisfied) != s.Predicate).ToList();
        if (fresh.Count == 0 && pfresh.Count == 0) return;

        bool wasGoalReached = Status == CollectiveOpStatus.GoalReached;
        // Diverged ids are captured before the events are applied so only members that newly
        // diverge in this call are reported.
        var divergedBefore = DivergedIds();

        // Outcomes are applied before predicates; both must be folded before divergence and the
        // goal are re-checked.
        if (fresh.Count > 0) RaiseEvent(new MemberOutcomesRecorded(fresh));
        if (pfresh.Count > 0) RaiseEvent(new MemberPredicatesEvaluated(pfresh));

        var newlyDiverged = DivergedIds().Except(divergedBefore).ToList();
        if (newlyDiverged.Count > 0) RaiseEvent(new MembersDiverged(newlyDiverged));

        // Comparing with the status before this call keeps GoalReached from being raised again
        // while the status stays GoalReached.
        if (!wasGoalReached && Status != CollectiveOpStatus.Closed && GoalIsReached)
            RaiseEvent(new GoalReached(GoalMath.AchievedFraction(AchievedCount, _members.Count)));
    }

    /// <summary>
    /// Returns diverged members plus those whose action completed or was already complete, since
    /// their predicate can still change.
    /// </summary>
    public IReadOnlyCollection<MemberRef> MembersNeedingReevaluation() =>
        _members.Values.Where(s => GoalMath.IsDiverged(s)
            || s.Outcome is MemberActionOutcomeKind.Applied or MemberActionOutcomeKind.NoOp)
            .Select(s => s.Member).ToList();

    /// <summary>Re-evaluated member predicates re-enter the fold. Members that stop being achieved
    /// are reported as regressed, newly diverged members as diverged; GoalReached is raised only
    /// when the goal is newly reached.</summary>
    public void ReevaluatePredicates(IReadOnlyList<MemberPredicateResult> results)
    {
        var fresh = results.Where(p => _members.TryGetValue(p.MemberId, out var s)
            && (p.Satisfied ? PredicateState.Satisfied : PredicateState.NotSatisfied) != s.Predicate).ToList();
        if (fresh.Count == 0) return;

        bool wasGoalReached = Status == CollectiveOpStatus.GoalReached;
        var achievedBefore = AchievedIds();
        var divergedBefore = DivergedIds();

        RaiseEvent(new MemberPredicatesEvaluated(fresh));

        var achievedAfter = AchievedIds();
        var divergedAfter = DivergedIds();
        // A member that was achieved before this evaluation and is not achieved after it counts as
        // regressed.
        var regressed = achievedBefore.Except(achievedAfter).ToList();
        if (regressed.Count > 0) RaiseEvent(new MembersRegressed(regressed));
        var newlyDiverged = divergedAfter.Except(divergedBefore).ToList();
        if (newlyDiverged.Count > 0) RaiseEvent(new MembersDiverged(newlyDiverged));

        if (!wasGoalReached && Status != CollectiveOpStatus.Closed && GoalIsReached)
            RaiseEvent(new GoalReached(GoalMath.AchievedFraction(AchievedCount, _members.Count)));
    }

    /// <summary>Target reconciliation: members without an outcome that no longer qualify depart;
    /// new qualifying members arrive; every surviving member keeps its own Outcome/Attempt/Predicate.</summary>
    public void ReElect(IReadOnlyList<MemberRef> qualifying)
    {
        ArgumentNullException.ThrowIfNull(qualifying);
        var qualifyingIds = qualifying.Select(m => m.EntityId).ToHashSet(StringComparer.Ordinal);
        // Only members with no outcome can depart; a member that already has a result stays even
        // when it no longer qualifies.
        var departures = _members.Values
            .Where(s => s.Outcome is null && !qualifyingIds.Contains(s.Member.EntityId))
            .Select(s => s.Member.EntityId).ToList();
        var present = _members.Keys.ToHashSet(StringComparer.Ordinal);
        // Arrivals are compared by EntityId, so qualifying members already present keep their
        // standing.
        var arrivals = qualifying.Where(m => !present.Contains(m.EntityId)).ToList();
        // No event is raised when nothing changes, so repeated reconciliation is an idempotent
        // no-op.
        if (departures.Count == 0 && arrivals.Count == 0) return;
        RaiseEvent(new ReElected(arrivals, departures));
    }

    public void Close(string reason)
    {
        // Closing twice raises no second event.
        if (Status == CollectiveOpStatus.Closed) return;
        RaiseEvent(new CollectiveOpClosed(reason));
    }
}
