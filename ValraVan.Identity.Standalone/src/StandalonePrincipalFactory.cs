/*
 * Turns the pinned options into a ClaimsPrincipal that carries both JWT-style claim names and
 * their ClaimTypes equivalents, so lookups by either name succeed.
 */
using System.Security.Claims;

namespace ValraVan.Identity.Standalone;

/// <summary>
/// Builds a stable <see cref="ClaimsPrincipal"/> with deterministic subject/tenant/roles.
/// Shared by <see cref="StandalonePrincipalAuthenticationHandler"/>
/// and <see cref="StandaloneIdentityProvider"/>.
/// </summary>
public static class StandalonePrincipalFactory
{
    public const string AuthenticationType = "Standalone";

    public static ClaimsPrincipal Create(StandalonePrincipalOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.UserId);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.TenantId);

        var email = options.Email ?? string.Empty;
        // A blank display name falls back to the user id; for example, DisplayName " " with the
        // default UserId gives the name "local-user".
        var display = string.IsNullOrWhiteSpace(options.DisplayName) ? options.UserId : options.DisplayName!;

        var claims = new List<Claim>
        {
            new("sub", options.UserId),
            new(ClaimTypes.NameIdentifier, options.UserId),
            new("tenant_id", options.TenantId),
            new("email", email),
            new(ClaimTypes.Email, email),
            new("preferred_username", display),
            new(ClaimTypes.Name, display),
            new("azp", options.ClientId ?? string.Empty),
            new("tenant_admin", "true"),
        };

        // Role claims follow EffectiveRoles, so admin always comes first; for example, Roles
        // ["ops", " ops "] yields the claims admin and ops.
        claims.AddRange(options.EffectiveRoles.Select(role => new Claim(ClaimTypes.Role, role)));

        // A non-empty authentication type makes IsAuthenticated true, and nameType and roleType
        // make Identity.Name and IsInRole read preferred_username and role claims.
        var identity = new ClaimsIdentity(
            claims,
            AuthenticationType,
            nameType: "preferred_username",
            roleType: ClaimTypes.Role);

        return new ClaimsPrincipal(identity);
    }
}
