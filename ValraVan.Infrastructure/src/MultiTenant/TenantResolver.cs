/*
 * Turns an authenticated HTTP request into an active Tenant entity, or returns null when any check
 * fails. ResolveAsync reads the tenant id from the user's claims through the identity provider,
 * and lets an X-Tenant-Id header replace it only when CanImpersonateTenant approves. It then loads
 * the row through the repository and rejects it when it is missing, inactive, or different from
 * the tenant this instance is pinned to. Impersonated requests skip that last comparison, are
 * flagged in HttpContext.Items, and are sent to the audit logger when one is registered.
 */
using ValraVan.Identity.Abstractions;
using ValraVan.Application.Audit;
using ValraVan.Domain.Entities;
using ValraVan.Storage.Abstractions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Linq.Expressions;
using System.Security.Claims;
using ValraVan.Application.Abstractions.MultiTenant;

namespace ValraVan.Infrastructure.MultiTenant;

/// <summary>
/// Resolves the working context from JWT claims on each HTTP request.
/// </summary>
public class TenantResolver
{
    /// <summary>
    /// Checked through IsInRole and three literal claim types in CanImpersonateTenant, so the role
    /// is found however the token names it.
    /// </summary>
    private const string PlatformAdminRole = "platform_admin";
    private const string ImpersonatePermission = "tenant:impersonate";

    private readonly IIdentityProvider _identityProvider;
    private readonly IRepository<Tenant> _tenantRepository;
    private readonly IConfiguration _configuration;
    private readonly ILogger<TenantResolver> _logger;

    public TenantResolver(
        IIdentityProvider identityProvider,
        IRepository<Tenant> tenantRepository,
        IConfiguration configuration,
        ILogger<TenantResolver> logger)
    {
        _identityProvider = identityProvider;
        _tenantRepository = tenantRepository;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Resolve working context from the JWT claims of the current request.
    /// Supports header override for platform administrators.
    /// </summary>
    public async Task<Tenant?> ResolveAsync(HttpContext context, CancellationToken cancellationToken = default)
    {
        // Anonymous or identity-less requests return before any claim or header is read, so the
        // override header never acts on them.
        if (context.User?.Identity?.IsAuthenticated != true)
        {
            _logger.LogDebug("Anonymous request - no tenant resolution");
            return null;
        }

        // Extract working context from JWT claims
        var tenantId = _identityProvider.GetTenantId(context.User);

        // tenantId may still be null here, because an approved header can supply it later.
        if (!string.IsNullOrEmpty(tenantId))
            _logger.LogDebug("Tenant ID from JWT: {TenantId}", tenantId);

        // Support a tenant override via header — ONLY for authorized users (platform_admin)
        var impersonationRequested = context.Request.Headers["X-Tenant-Id"].FirstOrDefault();
        // Remembers that the header won, since that exempts the request from the pinned-tenant
        // check further down and triggers auditing.
        var isImpersonating = false;
        if (!string.IsNullOrEmpty(impersonationRequested))
        {
            // Role and permission are both required; for example, a platform_admin without
            // tenant:impersonate is refused and keeps the claim tenant.
            var canImpersonate = CanImpersonateTenant(context.User);
            if (canImpersonate)
            {
                _logger.LogWarning(
                    "Platform admin {UserId} impersonating tenant {TargetTenant} (original: {OriginalTenant})",
                    _identityProvider.GetUserId(context.User),
                    impersonationRequested,
                    tenantId ?? "none");
                tenantId = impersonationRequested;
                isImpersonating = true;
            }
            else
            {
                // A refused override is only logged, and the request goes on under its own claim
                // tenant rather than failing.
                _logger.LogWarning(
                    "SECURITY: User {UserId} attempted tenant impersonation without permission. Requested: {RequestedTenant}, Actual: {ActualTenant}",
                    _identityProvider.GetUserId(context.User),
                    impersonationRequested,
                    tenantId ?? "none");
            }
        }

        // Reached when the claim is absent and no approved header filled the id.
        if (string.IsNullOrEmpty(tenantId))
        {
            _logger.LogWarning("Authenticated user has no tenant claim");
            return null;
        }

        // Resolve the Tenant entity from the tenant ID (through the repository)
        var tenant = await ((IReadRepository<Tenant, string>)_tenantRepository)
            .FindOneAsync(t => t.TenantId == tenantId, cancellationToken)
            .ConfigureAwait(false);

        if (tenant == null)
        {
            _logger.LogWarning("Tenant not found in database: {TenantId}", tenantId);
            return null;
        }

        // Only Active passes; any other status is treated the same as a missing row.
        if (tenant.Status != TenantStatus.Active)
        {
            _logger.LogWarning("Tenant {TenantId} not active (status: {Status})", tenantId, tenant.Status);
            return null;
        }

        // Authoritative cross-tenant guard for every resolution path. Even though impersonation
        // is only honored for platform admins above, this comparison provides defense in depth
        // against any caller that reuses this resolver.
        var boundTenant = (context.RequestServices.GetService(typeof(IWorkspaceTenant)) as IWorkspaceTenant)?.TenantId
                          ?? _configuration["Tenant:Id"];
        // The pin comes from IWorkspaceTenant when it is registered, otherwise from the Tenant:Id
        // setting. The comparison ignores case, so "Abc" matches "abc". An empty pin disables the
        // check.
        if (!string.IsNullOrEmpty(boundTenant)
            && !isImpersonating
            && !string.Equals(boundTenant, tenant.TenantId, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogWarning(
                "SECURITY: Resolved tenant {Resolved} does not match instance-pinned tenant {Pinned}. Rejecting.",
                tenant.TenantId, boundTenant);
            return null;
        }

        // Mark requests as impersonation and audit them
        if (isImpersonating)
        {
            // These flags last only for this request. OriginalTenantId rereads the claim, because
            // tenantId now holds the header value.
            context.Items["IsImpersonating"] = true;
            context.Items["OriginalTenantId"] = _identityProvider.GetTenantId(context.User);

            // When no IAuditLogger is registered, the impersonation proceeds without an audit
            // record.
            var auditLogger = context.RequestServices.GetService(typeof(IAuditLogger)) as IAuditLogger;
            // ActorId prefers the email claim, then the user id, and falls back to "unknown".
            auditLogger?.Log(new Application.Audit.AuditEvent
            {
                Action = AuditAction.ImpersonationStarted,
                ActorId = context.User?.FindFirst("email")?.Value
                          ?? (context.User is { } actor ? _identityProvider.GetUserId(actor) : null)
                          ?? "unknown",
                ActorType = ActorType.User,
                TenantId = tenant.TenantId,
                ResourceType = "tenant-impersonation",
                ResourceId = tenant.TenantId,
                Operation = "impersonate",
                Description = $"Impersonating tenant {tenant.TenantId} (home tenant {(context.User is { } home ? _identityProvider.GetTenantId(home) : null)})",
                IpAddress = context.Connection.RemoteIpAddress?.ToString()
            });
        }

        // Logged for every successful resolution, with the impersonation marker appended only when
        // the header was honoured.
        _logger.LogInformation(
            "Tenant resolved: {TenantId} ({TenantName}){Impersonation}",
            tenant.TenantId, tenant.TenantName,
            isImpersonating ? " [IMPERSONATED]" : "");

        return tenant;
    }

    /// <summary>
    /// Static and free of side effects. The permission must appear exactly as "tenant:impersonate"
    /// under the permission, permissions or scope claim types.
    /// </summary>
    private static bool CanImpersonateTenant(ClaimsPrincipal user)
    {
        var isPlatformAdmin = user.IsInRole(PlatformAdminRole)
                              || user.HasClaim("role", PlatformAdminRole)
                              || user.HasClaim("roles", PlatformAdminRole)
                              || user.HasClaim(ClaimTypes.Role, PlatformAdminRole);

        var hasImpersonationPermission = user.HasClaim("permission", ImpersonatePermission)
                                         || user.HasClaim("permissions", ImpersonatePermission)
                                         || user.HasClaim("scope", ImpersonatePermission);

        return isPlatformAdmin && hasImpersonationPermission;
    }
}
