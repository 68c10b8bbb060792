namespace ValraVan.Plugin.Abstractions.OAuth;

/// <summary>
/// Store for Space-level OAuth provider configurations, one record per
/// <c>(tenantId, provider)</c>.
/// </summary>
public interface ITenantOAuthProviderStore
{
    /// <summary>Lists summaries for all providers defined for the Space (no secrets).</summary>
    Task<IReadOnlyList<TenantOAuthProviderSummary>> ListAsync(string tenantId, CancellationToken ct = default);

    /// <summary>Returns the full provider including the secret for one provider, or null if not defined.</summary>
    Task<TenantOAuthProvider?> GetAsync(string tenantId, string provider, CancellationToken ct = default);

    /// <summary>Creates or replaces a provider of the Space (including secret).</summary>
    Task SetAsync(string tenantId, string provider, TenantOAuthProvider value, CancellationToken ct = default);

    /// <summary>Deletes the Space's provider.</summary>
    Task DeleteAsync(string tenantId, string provider, CancellationToken ct = default);
}
