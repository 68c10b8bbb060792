using ValraVan.Plugin.Abstractions.OAuth;

namespace ValraVan.Plugin.Host.OAuth;

/// <summary>
/// Configuration options for plugin OAuth flows.
/// </summary>
public sealed class PluginOAuthOptions
{
    /// <summary>
    /// OAuth provider configurations keyed by provider name.
    /// </summary>
    public Dictionary<string, OAuthProviderConfig> Providers { get; set; } = new();

    /// <summary>
    /// Base URL for OAuth callbacks (used when provider config doesn't specify redirect URI).
    /// </summary>
    public string BaseUrl { get; set; } = "http://localhost:5000";

    /// <summary>
    /// How long to wait for user to complete OAuth flow before expiring authorization request.
    /// Default: 10 minutes.
    /// </summary>
    public TimeSpan PendingAuthTimeout { get; set; } = TimeSpan.FromMinutes(10);
}
