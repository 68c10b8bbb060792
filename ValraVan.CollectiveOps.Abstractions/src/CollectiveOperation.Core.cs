/*
 * Creates a new collective operation by raising one launch event instead of setting properties
 * directly. OperationId, TenantId and the other launch fields are filled in when Apply handles
 * that event.
 */
using System;
using ValraVan.SharedKernel;

namespace ValraVan.CollectiveOps.Abstractions;

public sealed partial class CollectiveOperation : AggregateRoot
{
    public string OperationId { get; private set; } = string.Empty;
    public string TenantId { get; private set; } = string.Empty;

    private CollectiveOperation() { }

    public static CollectiveOperation Launch(
        string operationId, string tenantId, ActionRef actionRef, Goal goal,
        ElectionSpec? election = null, BatchPolicy policy = BatchPolicy.SkipFailed)
    {
        // With no election spec given, the default is Snapshot mode with no predicate, so the
        // launch event always carries a mode.
        var e = election ?? new ElectionSpec(null, ElectionMode.Snapshot);
        var o = new CollectiveOperation { Id = operationId };
        o.RaiseEvent(new CollectiveOpLaunched(
            operationId, tenantId, actionRef, goal, e.Mode, e.Predicate, policy));
        return o;
    }
}
