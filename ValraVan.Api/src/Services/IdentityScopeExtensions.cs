using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Consent;
using ValraVan.UI.Abstractions;

namespace ValraVan.Api;

/// <summary>Builds the plugin-side scope of the signed-in caller.</summary>
public static class IdentityScopeExtensions
{
    /// <summary>
    /// The caller's user, tenant, email, roles and groups on the interactive channel; a caller
    /// without a user id acts as <paramref name="fallbackUserId"/>.
    /// </summary>
    public static ScopeContext ToInteractiveScope(this IIdentityContext identity, string fallbackUserId = "system") => new()
    {
        UserId = string.IsNullOrWhiteSpace(identity.UserId) ? fallbackUserId : identity.UserId,
        TenantId = identity.TenantId ?? string.Empty,
        Email = identity.Email ?? string.Empty,
        Roles = identity.Roles,
        Groups = identity.Groups,
        CallerChannel = CallerChannel.Interactive,
    };
}
