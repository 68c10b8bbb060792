/*
 * Domain event recording the parameters a collective operation starts with: its id, tenant, action
 * reference, goal, election mode, optional election predicate and batch policy.
 */
using ValraVan.SharedKernel;

namespace ValraVan.CollectiveOps.Abstractions;

public sealed class CollectiveOpLaunched : DomainEvent
{
    /// <summary>
    /// Callers that omit the last three arguments get ElectionMode.Snapshot, a null predicate and
    /// BatchPolicy.SkipFailed; the constructor stores every value as given, without checks.
    /// </summary>
    public CollectiveOpLaunched(
        string operationId,
        string tenantId,
        ActionRef actionRef,
        Goal goal,
        ElectionMode mode = ElectionMode.Snapshot,
        string? electionPredicate = null,
        BatchPolicy policy = BatchPolicy.SkipFailed)
    {
        OperationId = operationId;
        TenantId = tenantId;
        ActionRef = actionRef;
        Goal = goal;
        Mode = mode;
        ElectionPredicate = electionPredicate;
        Policy = policy;
    }

    public string OperationId { get; }
    public string TenantId { get; }
    public ActionRef ActionRef { get; }
    public Goal Goal { get; }
    public ElectionMode Mode { get; }
    public string? ElectionPredicate { get; }
    public BatchPolicy Policy { get; }
}
