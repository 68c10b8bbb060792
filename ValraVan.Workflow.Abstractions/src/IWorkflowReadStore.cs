namespace ValraVan.Workflow.Abstractions;

/// <summary>The workflow read API (architecture §9): list with the raw
/// <see cref="WorkflowQuery"/>, count with the SAME predicate (paging headers,
/// mirroring ITaskScheduler.ListAsync/CountAsync), detail with full history.</summary>
public interface IWorkflowReadStore
{
    /// <summary>
    /// Pages with the query's paging fields; CountAsync must apply the same filters so paging
    /// headers match these rows.
    /// </summary>
    Task<IReadOnlyList<WorkflowSummary>> ListAsync(WorkflowQuery query,
        CancellationToken ct = default);

    /// <summary>Total matching rows for the query's non-paging predicate — same
    /// filters and ordering semantics as <see cref="ListAsync"/>.</summary>
    Task<int> CountAsync(WorkflowQuery query, CancellationToken ct = default);

    /// <summary>
    /// Returns the case with its full transition history.
    /// </summary>
    Task<WorkflowDetail> GetAsync(string caseId, CancellationToken ct = default);
}
