/*
 * Reads OIDC client settings from configuration and builds the OAuth callback URL from the first
 * base URL found among several keys.
 */
using System.Linq;
using Microsoft.Extensions.Configuration;
using ValraVan.UI.Abstractions;

namespace ValraVan.Api.Services;

public sealed class ServerAppConfiguration : IAppConfiguration
{
    private readonly IConfiguration _config;

    public ServerAppConfiguration(IConfiguration config)
    {
        _config = config;
    }

    public string? OidcClientId => _config["Keycloak:OidcClientId"];
    public string? OidcAuthority => _config["Keycloak:Authority"];
    public string? OidcPublicBaseUrl => _config["Keycloak:OidcPublicBaseUrl"];

    public string GetOAuthRedirectUrl()
    {
        var baseUrl = _config["Plugins:OAuth:BaseUrl"]
            ?? _config["Authentication:Oidc:RedirectBaseUrl"]
            ?? _config["Urls"]?.Split(';').FirstOrDefault()
            ?? "http://localhost:5263";
        return $"{baseUrl.TrimEnd('/')}/api/plugins/oauth/callback";
    }

    public string? GetValue(string key) => _config[key];
}
