using Dispatch;
using ValraVan.CollectiveOps.Abstractions;

namespace ValraVan.CollectiveOps.Application;

/// <summary>
/// Asynchronous approve: records the approval round durably, then publishes one
/// <see cref="CollectiveOpMemberWork"/> per approved member for <see cref="CollectiveOpMemberWorker"/>.
/// Success means the approval was accepted, not that members were driven. Returns the round Seq.
/// </summary>
public sealed class CollectiveOpAsyncApproveHandler(
    ICollectiveOpRepository repo,
    ICollectiveActionDriverRegistry drivers,
    ICollectiveOpApprovalAuthorizer authorizer,
    IPublisher publisher)
{
    public async Task<Result<int>> ApproveAsync(
        string opId,
        IReadOnlyList<string> memberIds,
        OperationScope scope,
        IReadOnlyDictionary<string, string>? formInput = null,
        CancellationToken ct = default)
    {
        var op = await repo.LoadAsync(opId, ct);
        if (op is null || op.TenantId != scope.TenantId) return ResultFactory.Fail<int>("E_OP_NOT_FOUND");
        if (!await authorizer.CanApproveAsync(scope, op, ct)) return ResultFactory.Fail<int>("E_OP_UNAUTHORIZED");
        var driver = drivers.Resolve(op.ActionRef);
        if (driver is null) return ResultFactory.Fail<int>("E_NO_DRIVER");
        if (!await MandateAllGate.AllEligibleAsync(op, memberIds, driver, ct))
            return ResultFactory.Fail<int>("E_MANDATE_ALL_INELIGIBLE");

        // Ids that are not members of the op are dropped.
        var ids = memberIds.Distinct(StringComparer.Ordinal).Where(op.Members.ContainsKey).ToList();
        if (ids.Count == 0) return ResultFactory.Ok(op.ApprovalSeq);

        var seq = op.Approve(ids, scope.UserId);
        await repo.SaveAsync(op, ct);

        var form = formInput ?? new Dictionary<string, string>();
        foreach (var id in ids)
            await publisher.PublishAsync(new CollectiveOpMemberWork(op.OperationId, op.TenantId, id, seq, form), ct);
        return ResultFactory.Ok(seq);
    }
}
