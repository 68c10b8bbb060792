using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Configuration;

namespace ValraVan.Identity.Keycloak.Infrastructure;

/// <summary>
/// Identity-layer claims transform that makes sure an authenticated principal
/// carries a <c>upn</c> claim for downstream consumers.
///
/// <para>
/// Keycloak realms typically do not ship a username-format <c>UserPrincipalName</c>
/// attribute -- only <c>email</c>, <c>given_name</c>, <c>family_name</c>, etc. -- so
/// this transform derives <c>upn</c> from the email claim when it is missing.
/// </para>
///
/// <para>
/// The transform is idempotent: when a <c>upn</c> claim is already present the
/// principal is returned unchanged.
/// </para>
/// </summary>
public sealed class UpnClaimTransformation : IClaimsTransformation
{
    private IConfiguration _configuration;

    public UpnClaimTransformation(IConfiguration config)
    {
        _configuration = config;
    }

    public Task<ClaimsPrincipal> TransformAsync(ClaimsPrincipal principal)
    {
        if (principal.Identity is not ClaimsIdentity identity || !identity.IsAuthenticated)
        {
            return Task.FromResult(principal);
        }

        bool hasUpn = identity.HasClaim(c => c.Type == "upn");
        if (hasUpn)
        {
            return Task.FromResult(principal);
        }

        // Fall back to the long-form email claim type when the short one is absent.
        string? email = identity.FindFirst("email")?.Value
            ?? identity.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress")?.Value;

        var upnValue = BuildUpn(email, _configuration["Auth:PreferredAddressingDomain"]);
        // With no usable email no claim is added, so a later call on this principal derives it
        // again.
        if (!String.IsNullOrEmpty(upnValue))
        {
            // This changes the identity in place; the same principal instance is returned.
            identity.AddClaim(new Claim("upn", upnValue));
        }

        return Task.FromResult(principal);
    }

    /// <summary>
    /// Converts an email address (<c>alice@example.com</c>) into a upn value:
    /// the trimmed address itself if no preferred addressing domain is configured,
    /// else the local part joined with the lower-cased preferred domain.
    /// Returns null when <paramref name="email"/> isn't usable.
    /// </summary>
    public static string? BuildUpn(string? email, string? preferredDomain)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            return null;
        }

        var trimmed = email.Trim();
        int atIndex = trimmed.IndexOf('@');
        // IndexOf finds the first '@', so -1 (no '@') and 0 (empty local part, as in "@x") both
        // yield null; anything after the first '@' belongs to the domain side.
        if (atIndex <= 0)
        {
            return null;
        }

        // Keep the local part; the preferred domain overrides the email domain
        // when it is set explicitly.
        string localPart = trimmed[..atIndex];
        string? prefDomain = preferredDomain?.Trim().ToLowerInvariant();

        if (!String.IsNullOrEmpty(prefDomain))
        {
            return localPart + "@" + prefDomain;
        }

        return trimmed;
    }
}
