namespace ValraVan.Workflow.Abstractions;

/// <summary>Tenant-partitioned workflow definitions, append-only by version.
/// Concrete implementations (SQL, EG, DocumentCore, COSMOS) decorate with
/// caching; asq & file do not.</summary>
public interface IWorkflowDefinitionStore
{
    /// <summary>The active (non-retired) latest version of every defined
    /// workflow: what start-matching and (v0.4) scheduled triggers resolve,
    /// so retiring a version stops NEW starts.</summary>
    Task<IReadOnlyList<WorkflowDefinitionVersion>> GetActiveAsync(string tenantId,
        CancellationToken ct = default);

    /// <summary>The latest version of a workflow; null when none exists.</summary>
    Task<WorkflowDefinitionVersion> GetLatestAsync(string tenantId, string key,
        CancellationToken ct = default);

    /// <summary>Whether any version of the workflow exists.</summary>
    Task<bool> AnyVersionAsync(string tenantId, string key,
        CancellationToken ct = default);

    /// <summary>Appends a new version (0 … N) and returns it.</summary>
    Task<int> AppendVersionAsync(string tenantId, WorkflowDefinition definition,
        bool retired = false, CancellationToken ct = default);
}
