namespace ValraVan.Plugin.Abstractions.Consent;

/// <summary>
/// Implement on a store that supports multiple sources (plugin-default, site admin,
/// space admin, personal) to merge them into one effective rule set for a caller.
/// </summary>
public interface IConsentRuleMerger
{
    /// <summary>
    /// Overload without user or tenant, for callers that have no caller scope.
    /// </summary>
    Task<IReadOnlyList<ConsentRule>> GetEffectiveRulesAsync(string pluginName, CancellationToken ct = default);
    /// <summary>
    /// Merges plugin-default, admin and personal rules for one user in one tenant.
    /// </summary>
    Task<IReadOnlyList<ConsentRule>> GetEffectiveRulesAsync(
        string pluginName, string userId, string tenantId,
        CancellationToken ct = default);
}
