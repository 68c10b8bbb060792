/*
 * Resolves identity for single-user mode by ignoring any supplied token and returning the
 * principal built from the pinned options, then reads tenant, user and client ids back from claims
 * with fallback names.
 */
using System.Security.Claims;
using ValraVan.Identity.Abstractions;

namespace ValraVan.Identity.Standalone;

/// <summary>
/// The identity provider for single-user mode. Every token validates against the fixed principal.
/// </summary>
public sealed class StandaloneIdentityProvider : IIdentityProvider
{
    private readonly StandalonePrincipalOptions _pinned;

    public StandaloneIdentityProvider(StandalonePrincipalOptions pinned) => _pinned = pinned;

    /// <summary>
    /// The token string is never inspected, so any value, including empty, yields a fresh
    /// principal; blank pinned ids throw from the factory instead.
    /// </summary>
    public Task<ClaimsPrincipal> ValidateTokenAsync(string token, CancellationToken cancellationToken = default)
        => Task.FromResult(StandalonePrincipalFactory.Create(_pinned));

    public string? GetTenantId(ClaimsPrincipal principal)
        => principal.FindFirst("tenant_id")?.Value ?? principal.FindFirst("tenant")?.Value;

    public string? GetUserId(ClaimsPrincipal principal)
        => principal.FindFirst("sub")?.Value
           ?? principal.FindFirst(ClaimTypes.NameIdentifier)?.Value;

    public string? GetClientId(ClaimsPrincipal principal) => principal.FindFirst("azp")?.Value;

    public string? GetOwnerEmail(ClaimsPrincipal principal) => null;
}
