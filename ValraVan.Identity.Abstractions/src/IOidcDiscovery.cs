namespace ValraVan.Identity.Abstractions;

/// <summary>
/// Expects the issuer URL, not the discovery document URL itself.
/// </summary>
public interface IOidcDiscovery
{
    /// <summary>
    /// Fetches and parses the OIDC discovery document of the given issuer.
    /// </summary>
    Task<OidcMetadata> DiscoverAsync(string issuerUrl, CancellationToken cancellationToken = default);
}
