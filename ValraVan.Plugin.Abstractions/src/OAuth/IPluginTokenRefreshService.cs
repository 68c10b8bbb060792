using System.Text.Json;

namespace ValraVan.Plugin.Abstractions.OAuth;

/// <summary>
/// Returns credentials that may have been refreshed; callers keep the returned copy, not the input.
/// </summary>
public interface IPluginTokenRefreshService
{
    /// <summary>
    /// Checks token expiry, refreshes if needed, returns updated credentials.
    /// </summary>
    Task<OAuthTokenRefreshResult> EnsureValidTokenAsync(
        ScopeContext context,
        string pluginName,
        JsonDocument credentials,
        CancellationToken ct = default);
}
