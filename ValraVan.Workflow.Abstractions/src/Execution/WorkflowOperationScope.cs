namespace ValraVan.Workflow.Abstractions.Execution;

/// <summary>
/// Per-call transport descriptor for <c>IUserCustomizedOperation</c> plugins,
/// carrying the tenant and user the call runs for.
/// </summary>
public sealed record WorkflowOperationScope(
    string? TenantId,
    string? UserId,
    string? Email = null);
