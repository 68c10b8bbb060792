using System.Collections.Concurrent;
using ValraVan.CollectiveOps.Abstractions;
using ValraVan.SharedKernel;

namespace ValraVan.CollectiveOps.Application;

/// <summary>
/// In-memory read-model accumulator — a fold over each op's events into a <see cref="CollectiveOpSummary"/>.
/// Rebuildable from the repository's per-operation event streams (it <em>is</em> the fold the
/// event-sourced repository's <c>LoadAsync</c> replays); production swaps in a DB-backed
/// <see cref="ICollectiveOpReadStore"/>. COORDINATION_DESIGN.md §R17.4.
/// </summary>
public sealed class InMemoryCollectiveOpReadStore : ICollectiveOpReadStore
{
    /// <summary>
    /// Keeps raw events per operation id and folds them on each read, so every query replays the
    /// whole history.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<IDomainEvent>> _streams = new(StringComparer.Ordinal);

    public Task ApplyAsync(IReadOnlyList<IDomainEvent> events, CancellationToken ct = default)
    {
        // Grouping by aggregate id lets one batch carry events for several operations.
        foreach (var group in events.GroupBy(e => e.AggregateId))
        {
            // The update delegate builds a new list rather than mutating the existing one, so a
            // retried delegate or a concurrent reader never sees a partially appended history.
            _streams.AddOrUpdate(group.Key,
                _ => group.ToList(),
                (_, existing) => existing.Concat(group).ToList());
        }

        return Task.CompletedTask;
    }

    public Task<CollectiveOpSummary?> GetAsync(string operationId, CancellationToken ct = default)
        => Task.FromResult(_streams.TryGetValue(operationId, out var evts) ? Summarize(operationId, evts) : null);

    /// <summary>
    /// Folds every stream before filtering by tenant, so cost grows with all operations held, not
    /// just the tenant's.
    /// </summary>
    public Task<IReadOnlyList<CollectiveOpSummary>> ListAsync(string tenantId, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<CollectiveOpSummary>>(
            _streams.Select(kv => Summarize(kv.Key, kv.Value))
                    .Where(s => s.TenantId == tenantId)
                    .ToList());

    // Rebuildable from the op-event streams (the authoritative history) via a fold — the
    // event-sourced repository's FromHistory replay is exactly this computation; production
    // keeps a maintained/indexed store (SQL) instead of folding live.
    public Task<IReadOnlyList<CollectiveOpSweepCandidate>> ListNeedingSweepAsync(string tenantId, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<CollectiveOpSweepCandidate>>(
            _streams.Select(kv => CollectiveOperation.FromHistory(kv.Key, kv.Value))
                    .Where(op => op.TenantId == tenantId
                        && op.Status != CollectiveOpStatus.Closed
                        && (op.Mode == ElectionMode.Standing || op.Goal.Deadline.HasValue
                            || !string.IsNullOrEmpty(op.Goal.TargetPredicate)))
                    .Select(op => new CollectiveOpSweepCandidate(
                        op.OperationId, op.TenantId, op.Status, op.Mode, op.Goal.Deadline.HasValue,
                        !string.IsNullOrEmpty(op.Goal.TargetPredicate)))
                    .ToList());

    private static CollectiveOpSummary Summarize(string id, List<IDomainEvent> evts)
    {
        var op = CollectiveOperation.FromHistory(id, evts);
        // Achieved, diverged and stopped counts come from separate checks and a member may fall
        // into more than one.
        var achieved = op.Members.Values.Count(GoalMath.IsAchieved);
        var diverged = op.Members.Values.Count(GoalMath.IsDiverged);
        var stopped = op.Members.Values.Count(s => s.Outcome == MemberActionOutcomeKind.Failed);

        return new CollectiveOpSummary(
            op.OperationId, op.TenantId, op.Status, op.Members.Count,
            achieved, diverged, stopped, GoalMath.AchievedFraction(achieved, op.Members.Count),
            op.SlaBreachedAt, op.StalledAt);
    }
}
