using ValraVan.Plugin.Abstractions;
using ValraVan.UI.Abstractions;

namespace ValraVan.Api.Services;

/// <summary>
/// Resolves the current plugin scope from multiple sources with fallback logic.
///
/// This resolver enables Plugin Detail pages to properly resolve user identity
/// by checking both the injected IIdentityContext (populated for HTTP requests)
/// and the AuthenticationState (for Blazor Server circuits).
///
/// Resolution priority:
/// 1. IIdentityContext (when authenticated with a user and tenant id,
///    unless the user is "anonymous")
/// 2. AuthenticationStateProvider.GetAuthenticationStateAsync() (for Blazor Server)
/// 3. Otherwise the scope from IIdentityContext, which may be null
/// </summary>
public sealed class PluginDetailScopeResolver
{
    private readonly IIdentityContext _identity;
    private readonly Microsoft.AspNetCore.Components.Authorization.AuthenticationStateProvider _authStateProvider;

    public PluginDetailScopeResolver(
        IIdentityContext identity,
        Microsoft.AspNetCore.Components.Authorization.AuthenticationStateProvider authStateProvider)
    {
        _identity = identity;
        _authStateProvider = authStateProvider;
    }

    /// <summary>
    /// Resolve the current plugin scope from available sources.
    /// </summary>
    /// <returns>ScopeContext with UserId and TenantId, or the identity-context scope (possibly null) if no better source is available.</returns>
    public async Task<ScopeContext?> ResolveAsync()
    {
        // Try sources in priority order
        var scope = GetScopeFromIdentity();
        // An "anonymous" user from the identity context is not trusted as final, so the circuit's
        // authentication state gets a chance to supply a real user.
        if (scope is not null && scope.UserId != "anonymous")
        {
            return scope;
        }

        // Fallback: Blazor Server circuit may have access to AuthenticationState
        try
        {
            var authState = await _authStateProvider.GetAuthenticationStateAsync();
            var principal = authState.User;

            if (principal?.Identity?.IsAuthenticated == true)
            {
                // The "sub" claim is preferred, and the identity name is used only when it is
                // absent.
                var userId = principal.FindFirst("sub")?.Value
                            ?? principal.Identity?.Name;
                // "tenant_id" wins over "tenant" when both claims exist.
                var tenantId = principal.FindFirst("tenant_id")?.Value
                             ?? principal.FindFirst("tenant")?.Value;

                // Both ids are required; if either is missing, the result falls back to the
                // identity-context scope.
                if (userId != null && tenantId != null)
                {
                    return new ScopeContext
                    {
                        UserId = userId,
                        TenantId = tenantId,
                        Email = principal.FindFirst("email")?.Value ?? string.Empty
                    };
                }
            }
        }
        catch
        {
            // Swallow authentication errors
        }

        // Reached when the circuit gives no usable identity. This may be null, or the "anonymous"
        // scope turned down above, which is still returned rather than dropped.
        return scope; // Return the scope from IIdentityContext
    }

    /// <summary>
    /// Get scope from IIdentityContext.
    /// </summary>
    private ScopeContext? GetScopeFromIdentity()
    {
        // Any failure reading the identity context counts as no scope, so resolution falls through
        // to the circuit.
        try
        {
            if (!_identity.IsAuthenticated)
            {
                return null;
            }

            if (_identity.UserId == null || _identity.TenantId == null)
            {
                return null;
            }

            return new ScopeContext
            {
                UserId = _identity.UserId,
                TenantId = _identity.TenantId,
                Email = _identity.Email ?? string.Empty
            };
        }
        catch
        {
            return null;
        }
    }
}
