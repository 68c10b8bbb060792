/*
 * Builds the UI's user and tenant scope, first from the injected identity context and otherwise
 * from the Blazor authentication state's claims. Returns null when neither source gives an
 * authenticated user with a tenant.
 */
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Models;
using Microsoft.AspNetCore.Components.Authorization;

namespace ValraVan.Plugin.SqlExplorer.UI;

internal static class SqlScope
{
    public static async Task<UiScopeContext?> ResolveAsync(
        IIdentityContext identity,
        AuthenticationStateProvider authStateProvider)
    {
        try
        {
            // Used only when authenticated with a tenant; exceptions are swallowed so the claims
            // path still runs.
            if (identity is not null && identity.IsAuthenticated && identity.TenantId is not null)
            {
                return new UiScopeContext
                {
                    UserId   = identity.UserId   ?? identity.DisplayName ?? "anonymous",
                    TenantId = identity.TenantId,
                    Email    = identity.Email,
                };
            }
        }
        catch
        {
        }

        try
        {
            var state = await authStateProvider.GetAuthenticationStateAsync();
            var user  = state.User;

            if (user is null || user.Identity?.IsAuthenticated != true)
                return null;

            // A user without a tenant claim gets no scope.
            var tenantId = user.FindFirst("tenant_id")?.Value;
            if (tenantId is null) return null;

            // UserId falls back from the sub claim to the identity name, then "anonymous"; email
            // tries the short claim before the long claim URI.
            return new UiScopeContext
            {
                UserId   = user.FindFirst("sub")?.Value
                        ?? user.Identity?.Name
                        ?? "anonymous",
                TenantId = tenantId,
                Email    = user.FindFirst("email")?.Value
                        ?? user.FindFirst(
                               "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress")
                              ?.Value,
            };
        }
        catch
        {
            // Provider or claim failures yield null instead of propagating.
            return null;
        }
    }
}
