/*
 * Approves members synchronously. The operation, tenant, authorization, driver and mandate-all
 * gate are checked in turn, and each failure returns its own code. The requested ids are then
 * split into skipped and approved, the round is recorded on the operation, each approved member is
 * driven in sequence, and the goal predicate is evaluated against candidate facts. The approval
 * round, outcomes and predicate results are persisted only by the single save at the end.
 */
using ValraVan.CollectiveOps.Abstractions;

namespace ValraVan.CollectiveOps.Application;

/// <summary>
/// Synchronous approve: records the approval round, then drives each approved member inline through
/// its action driver and folds the outcomes (and goal-predicate results) into the operation.
/// </summary>
public sealed class CollectiveOpApproveHandler(
    ICollectiveOpRepository repo,
    ICollectiveActionDriverRegistry drivers,
    ICollectiveOpCandidateSource candidates,
    IPredicateEvaluator predicates,
    ICollectiveOpApprovalAuthorizer authorizer)
{
    public async Task<CollectiveOpApproveResult> ApproveAsync(
        string opId,
        IReadOnlyList<string> memberIds,
        OperationScope scope,
        IReadOnlyDictionary<string, object?>? formInput = null,
        CancellationToken ct = default)
    {
        var op = await repo.LoadAsync(opId, ct);
        // A tenant mismatch is reported the same way as a missing operation.
        if (op is null || op.TenantId != scope.TenantId) return CollectiveOpApproveResult.Fail("E_OP_NOT_FOUND");
        if (!await authorizer.CanApproveAsync(scope, op, ct)) return CollectiveOpApproveResult.Fail("E_OP_UNAUTHORIZED");
        var driver = drivers.Resolve(op.ActionRef);
        // Resolve yields null when no driver accepts the action.
        if (driver is null) return CollectiveOpApproveResult.Fail("E_NO_DRIVER");
        // A false result fails the whole request before the operation is changed.
        if (!await MandateAllGate.AllEligibleAsync(op, memberIds, driver, ct))
            return CollectiveOpApproveResult.Fail("E_MANDATE_ALL_INELIGIBLE");

        // Under SkipFailed an ineligible member is skipped; MandateAll already checked them all.
        var skipped = new List<SkippedMember>();
        var approved = new List<MemberRef>();
        // Duplicates collapse ordinally. For example, ["a","a","x"], where x is not a member,
        // approves a and skips x as not_a_member.
        foreach (var id in memberIds.Distinct(StringComparer.Ordinal))
        {
            if (!op.Members.TryGetValue(id, out var s)) skipped.Add(new SkippedMember(id, "not_a_member"));
            else if (op.Policy != BatchPolicy.MandateAll && !await driver.IsEligibleAsync(s.Member, op.ActionRef, ct))
                skipped.Add(new SkippedMember(id, "ineligible"));
            else approved.Add(s.Member);
        }
        // With nothing approved, the call succeeds with only the skipped list, and nothing is
        // recorded or saved.
        if (approved.Count == 0) return new CollectiveOpApproveResult(true, null, skipped);

        // The returned round sequence tags every outcome of this round.
        var seq = op.Approve(approved.Select(m => m.EntityId).ToList(), scope.UserId);
        var outcomes = new List<MemberOutcome>();
        // Members are driven one at a time. An exception from the driver leaves the operation
        // unsaved.
        foreach (var m in approved)
        {
            // Idempotent-at-target: a member already at target is a NoOp and is not applied again.
            var r = await driver.IsAtTargetAsync(m, op.ActionRef, ct)
                ? new MemberActionResult(MemberActionOutcomeKind.NoOp)
                : await driver.ApplyAsync(m, op.ActionRef, formInput ?? new Dictionary<string, object?>(), ct);
            outcomes.Add(new MemberOutcome(m.EntityId, r.Kind, r.ErrorCode, seq));
        }

        var results = new List<MemberPredicateResult>();
        var goal = op.Goal.TargetPredicate;
        // With no goal predicate, an empty predicate list is recorded alongside the outcomes.
        if (!string.IsNullOrEmpty(goal))
        {
            // Candidates without a member are dropped, and the rest are keyed by entity id.
            var facts = (await candidates.GetCandidatesAsync(op.ActionRef, op.TenantId, ct))
                .Where(c => c.Member is not null)
                .ToDictionary(c => c.Member!.EntityId, c => c.Fields, StringComparer.Ordinal);
            // Approved members that have no candidate facts get no predicate result.
            foreach (var m in approved)
                if (facts.TryGetValue(m.EntityId, out var f))
                    results.Add(new MemberPredicateResult(m.EntityId, predicates.Evaluate(goal, f!)));
        }

        op.RecordOutcomesWithPredicate(outcomes, results);
        await repo.SaveAsync(op, ct);
        // Success means the round was recorded. Per-member failures appear only in the recorded
        // outcomes.
        return new CollectiveOpApproveResult(true, null, skipped);
    }
}
