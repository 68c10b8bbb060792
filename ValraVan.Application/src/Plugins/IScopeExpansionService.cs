using ValraVan.Plugin.Abstractions;

namespace ValraVan.Application.Plugins;

/// <summary>
/// Service for handling runtime scope expansion requests.
/// Enables LLM to request elevated operations with user approval.
/// </summary>
public interface IScopeExpansionService
{
    /// <summary>
    /// Request a scope expansion for elevated operations.
    /// </summary>
    Task<ScopeExpansionResult> RequestExpansionAsync(
        ScopeExpansionRequest request,
        ScopeContext context,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Validate that an expansion is still valid for execution.
    /// </summary>
    Task<bool> ValidateExpansionAsync(string expansionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Record an audit entry for expansion usage.
    /// </summary>
    Task RecordAuditAsync(ScopeExpansionAudit audit, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get expansion history for a user.
    /// </summary>
    Task<List<ScopeExpansionAudit>> GetAuditHistoryAsync(string userId, int limit = 50, CancellationToken cancellationToken = default);
}
