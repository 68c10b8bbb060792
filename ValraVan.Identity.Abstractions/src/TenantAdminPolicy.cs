using System.Security.Claims;

namespace ValraVan.Identity.Abstractions;

/// <summary>
/// The single authorization rule for administering the local tenant: a role called
/// <see cref="Role"/> <b>and</b> an explicit <c>tenant_admin: true</c> claim.
/// Deny unless both are present.
/// </summary>
public static class TenantAdminPolicy
{
    public const string Role = "admin";
    public const string TenantAdminClaimType = "tenant_admin";

    public static bool IsSatisfiedBy(ClaimsPrincipal user)
    {
        // A null user gives null rather than true, so it is denied.
        if (user?.IsInRole(Role) != true)
            return false;

        // The claim type is matched ignoring case, but the value must be exactly lowercase "true";
        // "True" or "1" is denied.
        return user.Claims.Any(c =>
            string.Equals(c.Type, TenantAdminClaimType, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(c.Value, "true", StringComparison.Ordinal));
    }
}
