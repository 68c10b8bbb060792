/*
 * Launches a collective operation after a sequence of gates: the action needs a registered driver,
 * must be resolvable, and must not require an OTP consent. Candidates are then fetched for the
 * scope's tenant, filtered by the optional election predicate, recorded on a new operation and
 * saved. Each gate failure returns a failed Result carrying an error code.
 */
using ValraVan.CollectiveOps.Abstractions;

namespace ValraVan.CollectiveOps.Application;

public sealed class CollectiveOpLaunchHandler
{
    private readonly ICollectiveActionDriverRegistry _drivers;
    private readonly ICollectiveOpCandidateSource _candidates;
    private readonly IPredicateEvaluator _predicates;
    private readonly ICollectiveOpRepository _repo;

    public CollectiveOpLaunchHandler(
        ICollectiveActionDriverRegistry drivers,
        ICollectiveOpCandidateSource candidates,
        IPredicateEvaluator predicates,
        ICollectiveOpRepository repo)
    { _drivers = drivers; _candidates = candidates; _predicates = predicates; _repo = repo; }

    public async Task<Result<CollectiveOpSummary>> LaunchAsync(LaunchCmd cmd, OperationScope scope, CancellationToken ct = default)
    {
        var driver = _drivers.Resolve(cmd.Action);
        if (driver is null) return ResultFactory.Fail<CollectiveOpSummary>("E_NO_DRIVER");

        if (!await driver.IsResolvableAsync(cmd.Action, ct))
            return ResultFactory.Fail<CollectiveOpSummary>("E_ACTION_UNRESOLVABLE");

        // Only OtpRequired stops the launch here; any other disposition lets the operation
        // proceed.
        var disp = await driver.EvaluateConsentAsync(cmd.Action, scope, ct);
        if (disp == OtpDisposition.OtpRequired)
            return ResultFactory.Fail<CollectiveOpSummary>("E_OTP_NOT_BATCHABLE");

        var all = await _candidates.GetCandidatesAsync(cmd.Action, scope.TenantId, ct);
        // A null or empty predicate elects every candidate; otherwise each candidate's fields are
        // tested, so a predicate matching none still produces a saved operation with no members.
        var elected = string.IsNullOrEmpty(cmd.ElectionPredicate)
            ? all.ToList()
            : all.Where(c => _predicates.Evaluate(cmd.ElectionPredicate!, c.Fields)).ToList();

        var opId = Guid.NewGuid().ToString("n");
        var op = CollectiveOperation.Launch(opId, scope.TenantId, cmd.Action, cmd.Goal,
            new ElectionSpec(cmd.ElectionPredicate, cmd.Mode), cmd.Policy);

        // Electing before SaveAsync means the stored operation already holds its members.
        op.Elect(elected.Select(c => c.Member).ToList());
        await _repo.SaveAsync(op, ct);

        // Only the elected count is filled in; the remaining numeric fields are zero and the last
        // two are null.
        return ResultFactory.Ok(new CollectiveOpSummary(
            opId, scope.TenantId, op.Status, elected.Count, 0, 0, 0, 0.0, null, null));
    }
}
