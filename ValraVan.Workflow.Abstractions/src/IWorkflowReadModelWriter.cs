namespace ValraVan.Workflow.Abstractions;

/// <summary>Write side of the workflow read model (architecture §9). Lives next
/// to the read store; the engine append path upserts it. Cosmos & DocumentCore
/// have no surface yet: absent registration = disabled read model (query
/// endpoints 503), the same rule as the JobTypeLink stores.</summary>
public interface IWorkflowReadModelWriter
{
    /// <summary>Upserts one case's row plus its replaced transition set.</summary>
    Task UpsertAsync(WorkflowDetail detail, CancellationToken ct = default);

    /// <summary>True when the store holds no rows at all (the first-boot gate
    /// and disaster-recovery rebuild trigger).</summary>
    Task<bool> IsEmptyAsync(CancellationToken ct = default);
}
