using ValraVan.Domain.Inbox;

namespace ValraVan.Plugin.Abstractions.OAuth;

/// <summary>
/// Projects a completed OAuth authorization into the plugin's native credential store.
/// Implementations should be idempotent so retries are safe.
/// </summary>
public interface IPluginOAuthCredentialProjector
{
    /// <summary>
    /// Names the plugin whose credential store receives the authorization.
    /// </summary>
    string PluginName { get; }

    /// <summary>
    /// Can be called again for the same authorization, so storing twice must not duplicate.
    /// </summary>
    Task StoreAsync(ScopeContext context, OAuthCompletedAuthorization completed, CancellationToken ct = default);
}
