/*
 * Re-elects the members of a standing collective operation from the current candidate list and
 * returns counts over the saved state. ReElectAsync loads the operation and rejects it if it is
 * missing, owned by another tenant or not Standing. It then filters candidates by the election
 * predicate, hands the chosen members to op.ReElect, saves, and derives achieved, diverged and
 * escalated counts from the in-memory member map.
 */
using ValraVan.Storage.Abstractions;
using ValraVan.CollectiveOps.Abstractions;

namespace ValraVan.CollectiveOps.Application;

/// <summary>
/// Dynamic refresh: replace standing members with candidates matching the operation's ElectionPredicate
/// (all candidates when the predicate is empty). Does not call drivers.
/// </summary>
public sealed class CollectiveOpReElectHandler
{
    private readonly ICollectiveOpRepository _repo;
    private readonly ICollectiveOpCandidateSource _candidates;
    private readonly IPredicateEvaluator _predicates;

    public CollectiveOpReElectHandler(
        ICollectiveOpRepository repo,
        ICollectiveOpCandidateSource candidates,
        IPredicateEvaluator predicates)
    {
        _repo = repo;
        _candidates = candidates;
        _predicates = predicates;
    }

    public async Task<Result<CollectiveOpSummary>> ReElectAsync(
        string opId,
        OperationScope scope,
        CancellationToken ct = default)
    {
        var op = await _repo.LoadAsync(opId, ct);
        if (op is null)
            return ResultFactory.Fail<CollectiveOpSummary>("E_OP_NOT_FOUND");

        // A tenant mismatch returns the same E_OP_NOT_FOUND as a missing operation, so another
        // tenant's operation cannot be told apart from none.
        if (op.TenantId != scope.TenantId)
        {
            return ResultFactory.Fail<CollectiveOpSummary>("E_OP_NOT_FOUND");
        }

        // Only Standing operations may re-elect; any other mode fails before candidates are read.
        if (op.Mode != ElectionMode.Standing)
            return ResultFactory.Fail<CollectiveOpSummary>("E_NOT_STANDING");

        var candidates = await _candidates.GetCandidatesAsync(op.ActionRef, scope.TenantId, ct);
        var electionPred = op.ElectionPredicate;
        var members = electionPred is not null && electionPred.Length > 0
            ? candidates.Where(c => _predicates.Evaluate(electionPred, c.Fields)).Select(c => c.Member).ToList()
            : candidates.Select(c => c.Member).ToList();

        op.ReElect(members);
        // SaveAsync is called once with no conflict retry; any exception it throws propagates and
        // no summary is built.
        await _repo.SaveAsync(op, ct);

        // Counts are read from op after ReElect, matching what was just saved; escalated counts
        // members whose Outcome is Failed.
        var achieved = op.Members.Values.Count(s => GoalMath.IsAchieved(s));
        var diverged = op.Members.Values.Count(s => GoalMath.IsDiverged(s));
        var escalated = op.Members.Values.Count(s => s.Outcome == MemberActionOutcomeKind.Failed);

        var summary = new CollectiveOpSummary(
            op.OperationId,
            op.TenantId,
            op.Status,
            op.Members.Count,
            achieved,
            diverged,
            escalated,
            GoalMath.AchievedFraction(achieved, op.Members.Count),
            op.SlaBreachedAt,
            op.StalledAt);

        return ResultFactory.Ok(summary);
    }
}
