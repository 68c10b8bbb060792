using System.Security.Claims;

namespace ValraVan.Identity.Abstractions;

/// <summary>
/// Provider-agnostic identity contract. OAuth client management is a separate contract
/// (<see cref="IOAuthClientManager"/>).
/// </summary>
public interface IIdentityProvider
{
    /// <summary>
    /// Returns null when the token does not validate, so callers must treat null as
    /// unauthenticated.
    /// </summary>
    Task<ClaimsPrincipal?> ValidateTokenAsync(string token, CancellationToken cancellationToken = default);
    /// <summary>
    /// Tenant and client ids are non-nullable, while user id and owner email may be null.
    /// </summary>
    string GetTenantId(ClaimsPrincipal principal);
    string? GetUserId(ClaimsPrincipal principal);
    string GetClientId(ClaimsPrincipal principal);
    string? GetOwnerEmail(ClaimsPrincipal principal);
}
