using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using ValraVan.UI.Abstractions;
using Microsoft.AspNetCore.Http;

namespace ValraVan.Api.Services;

/// <summary>
/// IIdentityContext populated from the HTTP request's ClaimsPrincipal.
/// Depends only on IHttpContextAccessor + ClaimsPrincipal.
/// </summary>
public sealed class ServerIdentityContext : IIdentityContext
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public ServerIdentityContext(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// Outside a request HttpContext is null, so every member below yields null, false or an empty
    /// list.
    /// </summary>
    private ClaimsPrincipal? User => _httpContextAccessor.HttpContext?.User;

    // Short claim names (sub, email) first, then the long URI forms
    // (NameIdentifier, Email). Tenant is read from tenant_id, then tenant.
    public string? UserId =>
        User?.FindFirst("sub")?.Value
        ?? User?.FindFirst(ClaimTypes.NameIdentifier)?.Value;
    public string? TenantId =>
        User?.FindFirst("tenant_id")?.Value
        ?? User?.FindFirst("tenant")?.Value;
    public string? DisplayName =>
        User?.Identity?.Name
        ?? User?.FindFirst("preferred_username")?.Value;
    public string? Email =>
        User?.FindFirst("email")?.Value
        ?? User?.FindFirst(ClaimTypes.Email)?.Value;

    /// <summary>
    /// <c>upn</c> ("user principal name") claim, falling back to
    /// <see cref="Email"/> when it is absent.
    /// </summary>
    public string? PreferredAddress => User?.FindFirst("upn")?.Value ?? Email;

    public bool IsAuthenticated => User?.Identity?.IsAuthenticated == true;

    public bool IsInRole(string role) =>
        User?.IsInRole(role) == true;

    /// <summary>
    /// Distinct values of the identity's role claim type; empty when there
    /// is no claims identity.
    /// </summary>
    public IReadOnlyList<string> Roles
    {
        get
        {
            var user = User;
            // Identity is the primary identity; its RoleClaimType is then searched across all of
            // the principal's identities.
            if (user?.Identity is not ClaimsIdentity identity)
                return Array.Empty<string>();
            // Ordinal distinct is case-sensitive, so "Admin" and "admin" both remain.
            return user.FindAll(identity.RoleClaimType)
                .Select(c => c.Value)
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }
    }

    /// <summary>
    /// Distinct values of the <c>groups</c> claim, with a leading <c>/</c>
    /// stripped so callers see bare group names.
    /// </summary>
    public IReadOnlyList<string> Groups
    {
        get
        {
            // Each read builds a new list from the current claims.
            return User?.FindAll("groups")
                .Select(c => NormalizeGroup(c.Value))
                .Distinct(StringComparer.Ordinal)
                .ToList() ?? new List<string>();
        }
    }

    public bool IsInGroup(string group)
    {
        // Null or empty never matches, even against an empty group claim.
        if (string.IsNullOrEmpty(group)) return false;
        var normalized = NormalizeGroup(group);
        // Both sides are normalized, so "/admins" and "admins" match in either direction.
        return User?.FindAll("groups")
            .Any(c => string.Equals(NormalizeGroup(c.Value), normalized, StringComparison.Ordinal)) == true;
    }

    /// <summary>
    /// Only one leading slash is removed: "/admins" gives "admins", "//admins" gives "/admins".
    /// </summary>
    private static string NormalizeGroup(string s) =>
        s.StartsWith('/') ? s[1..] : s;
}
