namespace ValraVan.UI.Abstractions.Services;

/// <summary>Kind of wait a workflow case is blocked on.</summary>
public enum UiWorkflowWaitKind
{
    /// <summary>
    /// Zero is the default, so a case with no recognised wait reads as Unknown.
    /// </summary>
    Unknown = 0,
    Approval = 1,
    Subprocess = 2,
}

/// <summary>
/// Workflow monitoring. Tenant comes from UiScopeResolver inside
/// the implementation; no tenant parameters here.
/// </summary>
public interface IUiWorkflowService
{
    /// <summary>Paged tenant-scoped case list with optional filters.</summary>
    Task<UiWorkflowPage> ListAsync(
        string? definitionKey = null,
        string? status = null,
        string? node = null,
        int limit = 100,
        int offset = 0,
        CancellationToken ct = default);

    /// <summary>Full detail for one case, or null when it is not found in scope.</summary>
    Task<UiWorkflowDetail?> GetAsync(string caseId, CancellationToken ct = default);

    /// <summary>All cases touching a governed-data aggregate.</summary>
    Task<IReadOnlyList<UiWorkflowRow>> ListForAggregateAsync(string aggregateKey, CancellationToken ct = default);
}
