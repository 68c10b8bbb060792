/*
 * Projects collective-op domain events into PostgreSQL projection rows and answers summary and
 * sweep queries from them. ApplyAsync keeps only the event kinds it handles and groups them by
 * aggregate id. For each op it loads the row with its member rows once, applies that op's events
 * in batch order, and recomputes the op-level counts from the members. All groups are then saved
 * in a single SaveChanges. Member achieved and diverged flags come from one helper that combines
 * action outcome and predicate state. The read methods each open their own untracked context and
 * map rows to result records.
 */
using ValraVan.CollectiveOps.Abstractions;
using ValraVan.CollectiveOps.Infrastructure.Postgres.Entities;
using ValraVan.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace ValraVan.CollectiveOps.Infrastructure.Postgres;

/// <summary>
/// The PostgreSQL-backed <see cref="ICollectiveOpReadStore"/>: CRUD over the
/// <c>collective_ops*</c> projection tables via <see cref="CollectiveOpsDbContext"/>. The collective op
/// aggregate's events are applied here as a derived read model; per-member rows are kept, and the
/// rollups (including <c>AchievedFraction</c>) are recomputed from them on every apply.
/// Events for an op whose launch row is missing are logged and skipped.
/// </summary>
public sealed class PostgresCollectiveOpReadStore : ICollectiveOpReadStore
{
    /// <summary>
    /// Each public method creates and disposes its own context from this factory, so no context
    /// lives between calls.
    /// </summary>
    private readonly IDbContextFactory<CollectiveOpsDbContext> _dbFactory;
    /// <summary>
    /// When no logger is supplied, orphan events are still skipped, just without a warning.
    /// </summary>
    private readonly ILogger<PostgresCollectiveOpReadStore>? _logger;

    /// <summary>Creates the store over a DbContext factory.</summary>
    public PostgresCollectiveOpReadStore(IDbContextFactory<CollectiveOpsDbContext> dbFactory, ILogger<PostgresCollectiveOpReadStore>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(dbFactory);
        _dbFactory = dbFactory;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task ApplyAsync(IReadOnlyList<IDomainEvent> events, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(events);
        // An empty batch returns before any context is created, so it costs no database round
        // trip.
        if (events.Count == 0) return;

        // One context serves the whole batch, so changes to every op in it are saved together at
        // the end.
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Events of any other type are dropped here. GroupBy keeps each group's elements in source
        // order, so an op's events are applied in the order they appear in the batch, even when
        // they are interleaved with other ops' events.
        foreach (var group in events.Where(e => e is CollectiveOpLaunched or MembersElected or SubsetApproved or MemberOutcomesRecorded or MemberPredicatesEvaluated or MembersDiverged or MembersRegressed or GoalReached or CollectiveOpClosed or ReElected or SlaBreachRaised or Stalled or Unstalled).GroupBy(e => e.AggregateId))
        {
            var opId = group.Key;
            // Members must be included because duplicate checks, removals and the rollup counts
            // all read the in-memory collection; without it an existing op would look memberless.
            var op = await db.CollectiveOps.Include(o => o.Members).FirstOrDefaultAsync(o => o.OpId == opId, ct);
            // Captured before the events run: a row created by a Launched event in this batch is
            // added to the context after the loop, while an existing row is already tracked.
            var isNew = op is null;

            foreach (var e in group)
            {
                switch (e)
                {
                    case CollectiveOpLaunched l:
                        // A Launched event for a row that already exists resets status to Active and
                        // overwrites the action, mode, deadline and predicate flag; TenantId and
                        // OpId stay as stored.
                        if (op is null)
                        {
                            op = new CollectiveOpProjectionEntity
                            {
                                TenantId = l.TenantId,
                                OpId = l.OperationId,
                                ActionRef = SerialiseActionRef(l.ActionRef),
                                Status = (int)CollectiveOpStatus.Active,
                                Mode = (int)l.Mode,
                                Deadline = l.Goal.Deadline,
                                HasPredicate = l.Goal.TargetPredicate is { Length: > 0 },
                            };
                        }
                        else
                        {
                            op.ActionRef = SerialiseActionRef(l.ActionRef);
                            op.Status = (int)CollectiveOpStatus.Active;
                            op.Mode = (int)l.Mode;
                            op.Deadline = l.Goal.Deadline;
                            op.HasPredicate = l.Goal.TargetPredicate is { Length: > 0 };
                        }
                        break;

                    case MembersElected mb:
                        // op is still null only when no row exists and no earlier Launched in this
                        // batch created one. For example, the batch [MembersElected, Launched] for
                        // a new op skips the election and then creates the row.
                        if (op is null) { LogOrphan(e); break; }
                        foreach (var m in mb.Members)
                        {
                            // An already-present member id is skipped, so replaying an election
                            // neither duplicates the row nor resets its state.
                            if (op.Members.Any(x => x.MemberId == m.EntityId)) continue;
                            op.Members.Add(new CollectiveOpMemberProjectionEntity
                            {
                                OpId = opId, MemberId = m.EntityId, EntityRef = SerialiseEntityRef(m),
                                ActionOutcome = null, PredicateState = (int)PredicateState.Unknown,
                                Achieved = false, Diverged = false, Attempt = 0,
                            });
                        }
                        break;

                    case ReElected rb:
                        if (op is null) { LogOrphan(e); break; }
                        // Departures are applied before arrivals, and unknown departure ids are
                        // ignored. An id listed in both is removed and then re-added as a fresh
                        // row with Attempt 0 and Unknown predicate.
                        foreach (var departureId in rb.Departures)
                        {
                            var dep = op.Members.FirstOrDefault(x => x.MemberId == departureId);
                            if (dep is not null) op.Members.Remove(dep);
                        }
                        foreach (var m in rb.Arrivals)
                        {
                            if (op.Members.Any(x => x.MemberId == m.EntityId)) continue;
                            op.Members.Add(new CollectiveOpMemberProjectionEntity
                            {
                                OpId = opId, MemberId = m.EntityId, EntityRef = SerialiseEntityRef(m),
                                ActionOutcome = null, PredicateState = (int)PredicateState.Unknown,
                                Achieved = false, Diverged = false, Attempt = 0,
                            });
                        }
                        break;

                    case SubsetApproved sa:
                        if (op is null) { LogOrphan(e); break; }
                        foreach (var mid in sa.MemberIds)
                        {
                            var m = op.Members.FirstOrDefault(x => x.MemberId == mid);
                            // Ids not among the current members are ignored; the approval sequence
                            // becomes the member's attempt number.
                            if (m is not null) m.Attempt = sa.ApprovalSeq;
                        }
                        break;

                    case MemberOutcomesRecorded mo:
                        if (op is null) { LogOrphan(e); break; }
                        foreach (var outcome in mo.Outcomes)
                        {
                            var m = op.Members.FirstOrDefault(x => x.MemberId == outcome.MemberId);
                            if (m is null) continue;
                            // The outcome is stored first so that the refresh below derives the
                            // flags from it, stamping AchievedAt with the event time only on a
                            // false-to-true change.
                            m.ActionOutcome = (int)outcome.Kind;
                            m.LastError = outcome.ErrorCode;
                            m.Attempt = outcome.Attempt;
                            RefreshAchievedDiverged(m, e.OccurredAt);
                        }
                        break;

                    case MemberPredicatesEvaluated mp:
                        if (op is null) { LogOrphan(e); break; }
                        foreach (var pred in mp.Results)
                        {
                            var m = op.Members.FirstOrDefault(x => x.MemberId == pred.MemberId);
                            if (m is null) continue;
                            // Unknown members are skipped; a predicate result alone can mark a
                            // member achieved (see RefreshAchievedDiverged).
                            m.PredicateState = pred.Satisfied ? (int)PredicateState.Satisfied : (int)PredicateState.NotSatisfied;
                            RefreshAchievedDiverged(m, e.OccurredAt);
                        }
                        break;

                    case MembersDiverged md:
                        if (op is null) { LogOrphan(e); break; }
                        foreach (var mid in md.MemberIds)
                        {
                            var m = op.Members.FirstOrDefault(x => x.MemberId == mid);
                            if (m is null) continue;
                            // This sets the flags directly rather than through
                            // RefreshAchievedDiverged. A later outcome or predicate event
                            // recomputes both flags from stored state and can clear the
                            // divergence.
                            m.Diverged = true;
                            m.Achieved = false;
                        }
                        break;

                    case MembersRegressed mr:
                        if (op is null) { LogOrphan(e); break; }
                        foreach (var mid in mr.MemberIds)
                        {
                            var m = op.Members.FirstOrDefault(x => x.MemberId == mid);
                            if (m is null) continue;
                            // Only Achieved is cleared; AchievedAt is kept. Because outcome and
                            // predicate are unchanged, the next refresh can set Achieved again
                            // and, since it was false, stamp a new AchievedAt.
                            m.Achieved = false;
                            m.RegressedAt = e.OccurredAt;
                        }
                        break;

                    case GoalReached:
                        if (op is null) { LogOrphan(e); break; }
                        op.Status = (int)CollectiveOpStatus.GoalReached;
                        // Only the first GoalReached sets the timestamp; later ones still set
                        // status to GoalReached.
                        op.GoalReachedAt ??= e.OccurredAt;
                        break;

                    case CollectiveOpClosed:
                        if (op is null) { LogOrphan(e); break; }
                        op.Status = (int)CollectiveOpStatus.Closed;
                        break;

                    case SlaBreachRaised sb:
                        if (op is null) { LogOrphan(e); break; }
                        // Each breach event overwrites the timestamp, so the latest DetectedAt
                        // wins.
                        op.SlaBreachedAt = sb.DetectedAt;
                        break;

                    case Stalled st:
                        if (op is null) { LogOrphan(e); break; }
                        op.StalledAt = st.DetectedAt;
                        break;

                    case Unstalled:
                        if (op is null) { LogOrphan(e); break; }
                        op.StalledAt = null;
                        break;
                }
            }

            // op stays null when every event in the group was an orphan, so nothing is written for
            // that op.
            if (op is not null)
            {
                // The rollup runs once per op after all its events, so the counts reflect the
                // final member set.
                RecomputeRollup(op);
                if (isNew) db.CollectiveOps.Add(op);
            }
        }

        // Routing the save through the context's execution strategy lets a configured retrying
        // strategy re-run the whole SaveChanges as one unit on transient failures.
        await db.Database.CreateExecutionStrategy().ExecuteAsync(async () => await db.SaveChangesAsync(ct));
    }

    /// <inheritdoc />
    public async Task<CollectiveOpSummary?> GetAsync(string operationId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Members are not loaded here; Map reads only op columns, including the stored rollup
        // counts.
        var e = await db.CollectiveOps.AsNoTracking().FirstOrDefaultAsync(o => o.OpId == operationId, ct);
        return e is null ? null : Map(e);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<CollectiveOpSummary>> ListAsync(string tenantId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // A tenant with no ops yields an empty list rather than null.
        var rows = await db.CollectiveOps.AsNoTracking().Where(o => o.TenantId == tenantId).ToListAsync(ct);
        return [.. rows.Select(Map)];
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<CollectiveOpSweepCandidate>> ListNeedingSweepAsync(string tenantId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Only Closed is excluded, so a GoalReached op still qualifies if it is Standing, has a
        // deadline, or has a target predicate.
        var rows = await db.CollectiveOps.AsNoTracking()
            .Where(o => o.TenantId == tenantId
                && o.Status != (int)CollectiveOpStatus.Closed
                && (o.Mode == (int)ElectionMode.Standing || o.Deadline != null || o.HasPredicate))
            .ToListAsync(ct);
        return [.. rows.Select(o => new CollectiveOpSweepCandidate(o.OpId, o.TenantId, (CollectiveOpStatus)o.Status, (ElectionMode)o.Mode, o.Deadline.HasValue, o.HasPredicate))];
    }

    /// <summary>Recomputes the derived rollups (Total / Achieved / Diverged / Failed / AchievedFraction) from the per-member grain — the fraction is never independently incremented.</summary>
    private static void RecomputeRollup(CollectiveOpProjectionEntity op)
    {
        // Counts are rebuilt from member rows rather than adjusted incrementally, so removing a
        // member in a re-election lowers Total and any count it contributed to.
        op.Total = op.Members.Count;
        op.Achieved = op.Members.Count(m => m.Achieved);
        op.Diverged = op.Members.Count(m => m.Diverged);
        // Failed is counted independently of Achieved, so a Failed member whose predicate is
        // Satisfied counts in both.
        op.Failed = op.Members.Count(m => m.ActionOutcome == (int)MemberActionOutcomeKind.Failed);
        // An op with no members reports 1.0. With 3 of 4 members achieved, the fraction is 3/4 =
        // 0.75.
        op.AchievedFraction = op.Total == 0 ? 1.0 : (double)op.Achieved / op.Total;
    }

    /// <summary>Achieved = predicate satisfied, or action done and predicate not unsatisfied; Diverged = action done but predicate explicitly unsatisfied.</summary>
    private static void RefreshAchievedDiverged(CollectiveOpMemberProjectionEntity m, DateTime occurredAt)
    {
        var ps = (PredicateState)m.PredicateState;
        // A null or Failed outcome is not "done".
        var actionDone = m.ActionOutcome is (int)MemberActionOutcomeKind.Applied or (int)MemberActionOutcomeKind.NoOp;
        // A satisfied predicate alone counts as achieved even with no action outcome; with Unknown
        // predicate an Applied or NoOp outcome suffices.
        var achieved = ps == PredicateState.Satisfied || (actionDone && ps != PredicateState.NotSatisfied);
        // Trace: Applied with Unknown gives achieved; Applied with NotSatisfied gives diverged
        // only; Failed with Unknown gives neither; null outcome with Satisfied gives achieved.
        var diverged = actionDone && ps == PredicateState.NotSatisfied;
        // AchievedAt records only the transition into achieved and is never cleared when achieved
        // drops back to false.
        if (achieved && !m.Achieved) m.AchievedAt = occurredAt;
        m.Achieved = achieved;
        m.Diverged = diverged;
    }

    /// <summary>Maps a projection row to its summary.</summary>
    private static CollectiveOpSummary Map(CollectiveOpProjectionEntity e) => new(
        OperationId: e.OpId,
        TenantId: e.TenantId,
        Status: (CollectiveOpStatus)e.Status,
        Total: e.Total,
        Achieved: e.Achieved,
        Diverged: e.Diverged,
        Failed: e.Failed,
        AchievedFraction: e.AchievedFraction,
        SlaBreachedAt: e.SlaBreachedAt,
        StalledAt: e.StalledAt);

    /// <summary>
    /// Subtypes other than the two handled fall back to the bare type name and carry none of their
    /// field values.
    /// </summary>
    private static string SerialiseActionRef(ActionRef actionRef) => actionRef switch
    {
        LifecycleActionRef lr => $"lifecycle:{lr.SchemeId}/{lr.TransitionName}",
        CatalogActionRef cr => $"catalog:{cr.ActionId}",
        _ => actionRef.GetType().Name,
    };

    /// <summary>Per-member serialisation of an entity ref (plain-text column).</summary>
    private static string SerialiseEntityRef(MemberRef m) => $"{m.AdapterKey}|{m.EntityType}|{m.EntityId}|{m.TenantId}";

    /// <summary>A projection event whose op row doesn't exist yet; logs and skips instead of throwing.</summary>
    private void LogOrphan(IDomainEvent e) => _logger?.LogWarning("CollectiveOps read-model: skipping {EventType} for an op with no Launched row (orphan / out-of-order projection event).", e.GetType().Name);
}
