namespace ValraVan.UI.Abstractions
{
    /// <summary>
    /// Configuration reads the UI needs, chiefly the OIDC client settings used to build sign-in
    /// redirects.
    /// </summary>
    public interface IAppConfiguration
    {
        /// <summary>
        /// Generic lookup by key for settings without a dedicated member.
        /// </summary>
        string GetValue(string key);
        string GetOAuthRedirectUrl();
        string OidcClientId { get; }
        string OidcAuthority { get; }
        /// <summary>Public origin of this instance for OIDC redirects, from
        /// OIDC:PublicBaseUrl. Null when unset —
        /// then the redirect falls back to HttpRequest.Scheme/Host, which is wrong
        /// behind a TLS-terminating proxy (gives http://).</summary>
        string OidcPublicBaseUrl { get; }
    }
}
