namespace ValraVan.Plugin.Host.OAuth;

/// <summary>
/// Well-known endpoints for the providers in <see cref="ValraVan.Plugin.Abstractions.OAuth.OAuthProviders.Known"/>.
/// Fills only what a configuration left empty, so explicit settings always win.
/// </summary>
public static class OAuthProviderPresets
{
    /// <summary>Path of the callback action of the plugin OAuth controller.</summary>
    public const string CallbackPath = "/api/plugins/oauth/callback";

    /// <summary>The callback URL for a public base URL.</summary>
    public static string RedirectUriFor(string baseUrl) => (baseUrl ?? string.Empty).TrimEnd('/') + CallbackPath;

    /// <summary>Completes every configured provider (PostConfigure hook).</summary>
    public static void Apply(PluginOAuthOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        foreach (var (name, config) in options.Providers)
        {
            Complete(name, config, options.BaseUrl);
        }
    }

    /// <summary>Fills the empty fields of <paramref name="config"/> from the preset of <paramref name="provider"/>.</summary>
    public static OAuthProviderConfig Complete(string provider, OAuthProviderConfig config, string baseUrl)
    {
        ArgumentNullException.ThrowIfNull(config);
        if (string.IsNullOrEmpty(config.Name)) config.Name = provider;
        if (string.IsNullOrEmpty(config.RedirectUri)) config.RedirectUri = RedirectUriFor(baseUrl);

        switch (provider.ToLowerInvariant())
        {
            case "microsoft":
                var tenant = string.IsNullOrWhiteSpace(config.Tenant) ? "common" : config.Tenant;
                Fill(config, "Microsoft",
                    $"https://login.microsoftonline.com/{tenant}/oauth2/v2.0/authorize",
                    $"https://login.microsoftonline.com/{tenant}/oauth2/v2.0/token",
                    "https://graph.microsoft.com/v1.0/me");
                break;
            case "google":
                Fill(config, "Google",
                    "https://accounts.google.com/o/oauth2/v2/auth",
                    "https://oauth2.googleapis.com/token",
                    "https://openidconnect.googleapis.com/v1/userinfo");
                // Google only returns a refresh token for offline access with a fresh consent.
                config.AuthorizationParameters.TryAdd("access_type", "offline");
                config.AuthorizationParameters.TryAdd("prompt", "consent");
                break;
        }

        if (string.IsNullOrEmpty(config.DisplayName)) config.DisplayName = provider;
        return config;
    }

    private static void Fill(OAuthProviderConfig config, string displayName, string authorize, string token, string userInfo)
    {
        if (string.IsNullOrEmpty(config.DisplayName)) config.DisplayName = displayName;
        if (string.IsNullOrEmpty(config.AuthorizationEndpoint)) config.AuthorizationEndpoint = authorize;
        if (string.IsNullOrEmpty(config.TokenEndpoint)) config.TokenEndpoint = token;
        if (string.IsNullOrEmpty(config.UserInfoEndpoint)) config.UserInfoEndpoint = userInfo;
    }
}
