using ValraVan.Identity.Abstractions;

namespace ValraVan.Identity.Standalone;

/// <summary>
/// OIDC discovery is not available in standalone mode — no external identity provider
/// to discover. Throws NotSupportedException. Named
/// <see cref="StandaloneOidcDiscovery"/> (not …Provider) so it cannot be confused with an
/// <see cref="IIdentityProvider"/>.
/// </summary>
public sealed class StandaloneOidcDiscovery : IOidcDiscovery
{
    /// <summary>
    /// Throws instead of returning a faulted task, so callers see the exception at the call rather
    /// than at await.
    /// </summary>
    public Task<OidcMetadata> DiscoverAsync(string issuerUrl, CancellationToken cancellationToken = default)
        => throw new NotSupportedException(
            "Standalone single-user mode has no external OIDC provider — the local MCP endpoint uses a loopback bearer token, not OAuth discovery.");
}
