/*
 * Closes a collective operation of the caller's tenant with a reason, saves it, and returns its id
 * and resulting status.
 */
using ValraVan.CollectiveOps.Abstractions;

namespace ValraVan.CollectiveOps.Application;

/// <summary>Operator close of a collective operation (idempotent: closing a closed op succeeds).</summary>
public sealed class CollectiveOpCloseHandler(ICollectiveOpRepository repo)
{
    public async Task<Result<CollectiveOpCloseResult>> CloseAsync(
        string opId, string reason, OperationScope scope, CancellationToken ct = default)
    {
        var op = await repo.LoadAsync(opId, ct);
        // A tenant mismatch is reported as not found.
        if (op is null || op.TenantId != scope.TenantId)
            return ResultFactory.Fail<CollectiveOpCloseResult>("E_OP_NOT_FOUND");

        op.Close(reason);
        await repo.SaveAsync(op, ct);
        // The status is returned as its enum name.
        return ResultFactory.Ok(new CollectiveOpCloseResult(op.OperationId, op.Status.ToString()));
    }
}
