/*
 * Declares OAuth client operations scoped to one tenant id: register a client with redirect URIs
 * if needed, fetch it, or revoke it.
 */
namespace ValraVan.Identity.Abstractions;

public interface IOAuthClientManager
{
    Task<OAuthClient> EnsureClientRegisteredAsync(
        string tenantId,
        string[] redirectUris,
        CancellationToken cancellationToken = default);

    Task<OAuthClient?> GetClientAsync(string tenantId, CancellationToken cancellationToken = default);

    Task RevokeClientAsync(string tenantId, CancellationToken cancellationToken = default);
}
