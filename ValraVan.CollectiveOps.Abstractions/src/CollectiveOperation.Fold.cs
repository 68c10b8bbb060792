/*
 * Rebuilds and updates the operation's state purely from domain events. FromHistory replays a
 * stored list of events, and Apply maps each event type onto the status, launch fields, member
 * standings and watchdog timestamps. The achieved-id and diverged-id sets are taken before and
 * after an event, so members that just changed state can be found.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using ValraVan.SharedKernel;

namespace ValraVan.CollectiveOps.Abstractions;

public sealed partial class CollectiveOperation
{
    private HashSet<string> AchievedIds() => _members.Values.Where(GoalMath.IsAchieved)
        .Select(s => s.Member.EntityId).ToHashSet(StringComparer.Ordinal);
    private HashSet<string> DivergedIds() => _members.Values.Where(GoalMath.IsDiverged)
        .Select(s => s.Member.EntityId).ToHashSet(StringComparer.Ordinal);

    public static CollectiveOperation FromHistory(string id,
        IEnumerable<IDomainEvent> events)
    {
        // Turns the sequence into a list once, so it can be counted and indexed without
        // enumerating it twice.
        var list = events as IReadOnlyList<IDomainEvent> ?? events.ToList();
        var o = new CollectiveOperation { Id = id,
            CreatedAt = list.Count > 0 ? list[0].OccurredAt : DateTime.UtcNow };
        o.LoadFromHistory(list);
        return o;
    }

    protected override void Apply(IDomainEvent domainEvent)
    {
        switch (domainEvent)
        {
            case CollectiveOpLaunched e:
                OperationId = e.OperationId; TenantId = e.TenantId;
                ActionRef = e.ActionRef; Goal = e.Goal;
                Mode = e.Mode; ElectionPredicate = e.ElectionPredicate; Policy = e.Policy;
                Status = CollectiveOpStatus.Active;
                break;
            case MembersElected e:
                foreach (var m in e.Members)
                    _members[m.EntityId] = new MemberStanding(m, default, PredicateState.Unknown, null, 0, 0);
                break;
            case SubsetApproved e:
                ApprovalSeq = e.ApprovalSeq;
                foreach (var id in e.MemberIds)
                    if (_members.TryGetValue(id, out var s)) _members[id] = s with { Attempt = e.ApprovalSeq };
                break;
            case MemberOutcomesRecorded e:
                foreach (var o in e.Outcomes)
                    if (_members.TryGetValue(o.MemberId, out var s))
                        _members[o.MemberId] = s with { Outcome = o.Kind, LastError = o.ErrorCode, LastFoldedAttempt = o.Attempt };
                break;
            case MemberPredicatesEvaluated e:
                foreach (var r in e.Results)
                    if (_members.TryGetValue(r.MemberId, out var s))
                        _members[r.MemberId] = s with { Predicate = r.Satisfied ? PredicateState.Satisfied : PredicateState.NotSatisfied };
                break;
            case GoalReached:
                Status = CollectiveOpStatus.GoalReached;
                // The ??= keeps the first time the goal was reached, and the time is read with a
                // zero offset. EvaluateSla compares this time to the deadline.
                FirstGoalReachedAt ??= new DateTimeOffset(domainEvent.OccurredAt, TimeSpan.Zero);
                break;
            case SlaBreachRaised e: SlaBreachedAt = e.DetectedAt; break;
            case Stalled e: StalledAt = e.DetectedAt; break;
            case Unstalled: StalledAt = null; break;
            case MembersDiverged or MembersRegressed: break;
            case ReElected e:
                // Departures are removed before arrivals are added, so an id in both lists ends up
                // present with a fresh standing.
                foreach (var d in e.Departures) _members.Remove(d);
                foreach (var a in e.Arrivals)
                    _members[a.EntityId] = new MemberStanding(a, default, PredicateState.Unknown, null, 0, 0);
                break;
            case CollectiveOpClosed: Status = CollectiveOpStatus.Closed; break;
        }
    }
}
