/*
 * Turns the names that RequireScope and RequireRole write, "dispatch:scope:{name}" and
 * "dispatch:role:{name}", into policies that are built anew on each lookup. Each such policy
 * requires an authenticated user plus that scope or role. Any other name, and every request for
 * the default or fallback policy, goes to the wrapped provider. The authorization filter calls
 * GetPolicyAsync with the name the options map a message type to.
 */
using System;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;

namespace Dispatch.IO.SignalR;

/// <summary>
/// Intercepts policy lookups for scope/role shorthand names, delegating to the
/// standard policy provider for everything else.
///
/// Users can also register standard ASP.NET authorization policies for fine-grained control.
/// </summary>
public sealed class DispatchHubPolicyProvider : IAuthorizationPolicyProvider
{
    private const string ScopePrefix = "dispatch:scope:";
    private const string RolePrefix  = "dispatch:role:";

    private readonly IAuthorizationPolicyProvider _fallback;

    public DispatchHubPolicyProvider(
        IOptions<DispatchHubAuthorizationOptions> options,
        IAuthorizationPolicyProvider fallback)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(fallback);
        _fallback = fallback;
    }

    public Task<AuthorizationPolicy?> GetPolicyAsync(string policyName)
    {
        ArgumentNullException.ThrowIfNull(policyName);

        // The prefix match is ordinal and case-sensitive, so "Dispatch:Scope:x" goes to the
        // fallback instead.
        if (policyName.StartsWith(ScopePrefix, StringComparison.Ordinal))
        {
            // Takes the text after the prefix, e.g. "dispatch:scope:orders.write" gives
            // "orders.write". An empty remainder can never match, because HasScope drops empty
            // entries.
            var scopeValue = policyName[ScopePrefix.Length..];
            return Task.FromResult<AuthorizationPolicy?>(
                new AuthorizationPolicyBuilder()
                    .RequireAuthenticatedUser()
                    .RequireAssertion(ctx => HasScope(ctx.User, scopeValue))
                    .Build());
        }

        if (policyName.StartsWith(RolePrefix, StringComparison.Ordinal))
        {
            // RequireRole tests the principal's role membership, so "dispatch:role:Admin" needs
            // the user to be in the Admin role.
            var role = policyName[RolePrefix.Length..];
            return Task.FromResult<AuthorizationPolicy?>(
                new AuthorizationPolicyBuilder()
                    .RequireAuthenticatedUser()
                    .RequireRole(role)
                    .Build());
        }

        return _fallback.GetPolicyAsync(policyName);
    }

    /// <summary>Checks "scope" and "scp" claims, whose values are whitespace-separated scope lists.</summary>
    private static bool HasScope(ClaimsPrincipal user, string requiredScope)
    {
        foreach (var claim in user.Claims)
        {
            var isScopeClaim = claim.Type switch
            {
                "scope" or "scp" => true,
                _ => false
            };

            if (!isScopeClaim) continue;

            // A null separator splits on any whitespace. A scope claim of "orders.read
            // orders.write" yields two entries, and a required "orders.write" matches the second;
            // the comparison is case-sensitive.
            foreach (var scope in claim.Value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            {
                if (string.Equals(scope, requiredScope, StringComparison.Ordinal))
                    return true;
            }
        }

        return false;
    }

    public Task<AuthorizationPolicy> GetDefaultPolicyAsync()
        => _fallback.GetDefaultPolicyAsync();

    public Task<AuthorizationPolicy?> GetFallbackPolicyAsync()
        => _fallback.GetFallbackPolicyAsync();
}
