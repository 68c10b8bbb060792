/*
 * Builds a progress summary for one collective operation. It loads the operation, hides it from
 * other tenants, and refreshes stale goal-predicate results from the candidate source's facts. It
 * saves those results, then counts achieved, diverged and failed members.
 */
namespace ValraVan.CollectiveOps.Application;

using ValraVan.CollectiveOps.Abstractions;

/// <summary>Read-only progress view for a Collective Operation.</summary>
public sealed class CollectiveOpStatusHandler
{
    private readonly ICollectiveOpRepository _repo;
    private readonly ICollectiveOpCandidateSource _candidates;
    private readonly IPredicateEvaluator _predicates;

    public CollectiveOpStatusHandler(
        ICollectiveOpRepository repo,
        ICollectiveOpCandidateSource candidates,
        IPredicateEvaluator predicates)
    {
        _repo = repo;
        _candidates = candidates;
        _predicates = predicates;
    }

    public async Task<Result<CollectiveOpSummary>> StatusAsync(
        string opId,
        OperationScope scope,
        CancellationToken ct = default)
    {
        var op = await _repo.LoadAsync(opId, ct);
        if (op is null) return ResultFactory.Fail<CollectiveOpSummary>("E_OP_NOT_FOUND");
        // A tenant mismatch returns the same not-found error as a missing operation, so a caller
        // cannot tell the two cases apart.
        if (op.TenantId != scope.TenantId) return ResultFactory.Fail<CollectiveOpSummary>("E_OP_NOT_FOUND");

        var pred = op.Goal.TargetPredicate;
        if (!string.IsNullOrEmpty(pred))
        {
            var need = op.MembersNeedingReevaluation();
            // The candidate source and the predicate evaluator are called only when a goal
            // predicate exists and at least one member needs re-evaluation.
            if (need.Count > 0)
            {
                var by = await _candidates.GetCandidatesAsync(op.ActionRef, scope.TenantId, ct);
                // The ordinal dictionary throws if two candidates share an entity ID.
                var facts = by.ToDictionary(c => c.Member.EntityId, c => c.Fields, StringComparer.Ordinal);
                // Members with no matching candidate get no result in this pass.
                var evaluated = need
                    .Where(m => facts.ContainsKey(m.EntityId))
                    .Select(m => new MemberPredicateResult(m.EntityId, _predicates.Evaluate(pred, facts[m.EntityId])))
                    .ToList();
                op.ReevaluatePredicates(evaluated);
                // The operation is saved only after a re-evaluation, so a plain status read writes
                // nothing.
                await _repo.SaveAsync(op, ct);
            }
        }

        // The counts read the members after any re-evaluation above, so they include results
        // refreshed by this call.
        var achieved = op.Members.Values.Count(GoalMath.IsAchieved);
        var diverged = op.Members.Values.Count(GoalMath.IsDiverged);
        var failed = op.Members.Values.Count(s => s.Outcome == MemberActionOutcomeKind.Failed);
        return ResultFactory.Ok(new CollectiveOpSummary(
            op.OperationId,
            op.TenantId,
            op.Status,
            op.Members.Count,
            achieved,
            diverged,
            failed,
            GoalMath.AchievedFraction(achieved, op.Members.Count),
            op.SlaBreachedAt,
            op.StalledAt));
    }
}
