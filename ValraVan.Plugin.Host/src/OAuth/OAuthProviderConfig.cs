namespace ValraVan.Plugin.Host.OAuth;

/// <summary>
/// One OAuth 2.0 provider as the flow service uses it: client, endpoints, scopes and redirect.
/// Bound from <c>Plugins:OAuth:Providers:&lt;name&gt;</c> and completed by <see cref="OAuthProviderPresets"/>.
/// </summary>
public sealed class OAuthProviderConfig
{
    public string Name { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string AuthorizationEndpoint { get; set; } = string.Empty;
    public string TokenEndpoint { get; set; } = string.Empty;
    /// <summary>Optional endpoint read for the account's e-mail after the exchange.</summary>
    public string? UserInfoEndpoint { get; set; }
    public string ClientId { get; set; } = string.Empty;
    /// <summary>Null or empty for public (PKCE-only) clients.</summary>
    public string? ClientSecret { get; set; }
    /// <summary>Directory/tenant segment for providers that have one (Microsoft: common, organizations, a GUID).</summary>
    public string? Tenant { get; set; }
    public IReadOnlyList<string> DefaultScopes { get; set; } = [];
    public string RedirectUri { get; set; } = string.Empty;
    /// <summary>Extra query parameters added to the authorization URL.</summary>
    public Dictionary<string, string> AuthorizationParameters { get; set; } = new();
}
