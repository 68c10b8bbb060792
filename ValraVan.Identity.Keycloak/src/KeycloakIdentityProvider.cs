using System;
using System.Security.Claims;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Identity.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;

namespace ValraVan.Identity.Keycloak;

/// <summary>
/// Keycloak Identity Provider implementation.
///
/// Note: OIDC discovery is handled by ASP.NET Core's JWT Bearer middleware automatically.
/// Configure in appsettings.json and Program.cs — no custom discovery code needed.
///
/// Pattern: Service implements production interface, no Keycloak types in public API.
/// </summary>
public class KeycloakIdentityProvider : IIdentityProvider
{
    /// <summary>
    /// Safe pattern for identity claim values.
    /// </summary>
    private static readonly Regex SafeIdentityValue =
        new(@"^[a-zA-Z0-9\-_.@]{1,128}$", RegexOptions.Compiled);

    /// <summary>
    /// Validates a JWT token and extracts the claims principal.
    /// </summary>
    /// <remarks>
    /// Not supported. JWT validation is handled by ASP.NET Core's JWT Bearer
    /// authentication middleware. Configure middleware in Program.cs and use [Authorize] attributes.
    /// </remarks>
    public Task<ClaimsPrincipal> ValidateTokenAsync(string token, CancellationToken cancellationToken = default)
    {
        // Always throws, whatever the token; callers must rely on the JWT Bearer middleware to
        // produce the ClaimsPrincipal passed to the Get* methods below.
        throw new NotSupportedException(
            "Direct token validation is not supported. " +
            "JWT validation is handled by ASP.NET Core JWT Bearer middleware. " +
            "Configure authentication in Program.cs and use [Authorize] attributes.");
    }

    /// <summary>
    /// Validates an identity claim value against a safe pattern.
    /// Returns null if the value doesn't match the pattern.
    /// </summary>
    private static string? ValidateClaimValue(string? value)
    {
        // A missing claim and a claim that fails the pattern both come back as null, so callers
        // cannot tell the two apart.
        if (value == null) return null;
        // The pattern allows 1 to 128 characters of letters, digits, '-', '_', '.' and '@'. An
        // empty string, a space, '/' or a 129-character value is rejected.
        if (!SafeIdentityValue.IsMatch(value))
        {
            // Note: Keycloak provider doesn't log validation failures
            return null;
        }
        return value;
    }

    /// <summary>
    /// Extracts tenant ID from JWT claims.
    ///
    /// Keycloak uses "tenant_id" claim.
    /// </summary>
    public string? GetTenantId(ClaimsPrincipal principal)
    {
        // Try Keycloak-specific claim first
        var tenantClaim = principal.FindFirst("tenant_id")?.Value;

        // Fallback to standard claims
        tenantClaim ??= principal.FindFirst("tenant")?.Value;

        // Validate before returning
        return ValidateClaimValue(tenantClaim);
    }

    /// <summary>
    /// Extracts user ID (subject) from JWT claims.
    ///
    /// Keycloak uses "sub" claim which is always present.
    /// </summary>
    public string? GetUserId(ClaimsPrincipal principal)
    {
        // The standard NameIdentifier claim wins over "sub"; "sub" is read only when
        // NameIdentifier is absent, not when it holds an invalid value.
        var userIdClaim = principal.FindFirst(ClaimTypes.NameIdentifier)?.Value;

        if (userIdClaim == null)
        {
            userIdClaim = principal.FindFirst("sub")?.Value;
        }

        // Validate before returning
        return ValidateClaimValue(userIdClaim);
    }

    /// <summary>
    /// Extracts client ID (OAuth2 client identifier) from JWT claims.
    ///
    /// Keycloak "azp" (authorized party) claim identifies the client application.
    /// </summary>
    public string? GetClientId(ClaimsPrincipal principal)
    {
        // No fallback claim is tried; a token without "azp" yields null.
        var clientId = principal.FindFirst("azp")?.Value;
        return ValidateClaimValue(clientId);
    }

    /// <summary>
    /// Extracts owner email (agent's owning user) from JWT claims.
    ///
    /// Keycloak "owner_email" custom claim for agent owner identification.
    /// </summary>
    public string? GetOwnerEmail(ClaimsPrincipal principal)
    {
        // Emails with '+' or other characters outside the safe pattern come back as null, as does
        // any value over 128 characters.
        var ownerEmail = principal.FindFirst("owner_email")?.Value;
        return ValidateClaimValue(ownerEmail);
    }
}
