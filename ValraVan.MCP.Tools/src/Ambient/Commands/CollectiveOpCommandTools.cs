/*
 * Exposes three MCP tools that report on, close and re-elect a collective operation by identifier.
 * Each tool's HandleAsync runs the same steps in the same order: it throws on a null request,
 * rejects an unauthenticated caller, reads the tenant and then the user id from the request's
 * principal, and validates the request fields. It then wraps user and tenant in an OperationScope
 * and awaits one application handler. A failure code from that handler is turned into an Error by
 * CollectiveOpCommandMapping.MapAppError. A success is copied into the tool's own response record.
 */
using System.ComponentModel;
using System.Security.Claims;
using ValraVan.Identity.Abstractions;
using ValraVan.CollectiveOps.Abstractions;
using ValraVan.MCP.Infrastructure;
using ValraVan.SharedKernel;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using ModelContextProtocol.Server;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

// ── Status ────────────────────────────────────────────────────────────────────
[McpServerToolType]
public sealed class CollectiveOpStatusCommandTool(
    ValraVan.CollectiveOps.Application.CollectiveOpStatusHandler statusHandler,
    IIdentityProvider identity,
    IHttpContextAccessor http) : ICollectiveOpStatusCommandHandler
{
    /// <summary>
    /// Both Title and Description come from the descriptor's Description constant, so editing that
    /// constant changes how the tool is listed as well as how it is described.
    /// </summary>
    [McpServerTool(Name = CollectiveOpStatusCommandDescriptor.Name, Title = CollectiveOpStatusCommandDescriptor.Description)]
    [Description(CollectiveOpStatusCommandDescriptor.Description)]
    [Authorize(Roles = "Tenant_User")]
    public async Task<Result<CollectiveOpStatusResponse>> HandleAsync(
        CollectiveOpStatusRequest request,
        CancellationToken ct = default)
    {
        // Only a null request throws; every later check returns a Failure Result instead.
        ArgumentNullException.ThrowIfNull(request);

        // With no request in progress HttpContext is null, and the null-conditional turns that
        // into a null principal, which the next check rejects.
        var claimsPrincipal = http.HttpContext?.User;
        // Rejects three cases with the same auth_required error: no principal, a principal without
        // an identity, and an identity that is not authenticated.
        if (claimsPrincipal is null or { Identity: null } or { Identity.IsAuthenticated: false })
        {
            return Result<CollectiveOpStatusResponse>.Failure(new Error("auth_required", "Authentication required"));
        }
        // The tenant is read before the user id, so a principal missing both claims is reported as
        // no_tenant.
        var tenantId = identity.GetTenantId(claimsPrincipal);
        if (string.IsNullOrEmpty(tenantId))
        {
            return Result<CollectiveOpStatusResponse>.Failure(new Error("no_tenant", "Authenticated user has no tenant claim"));
        }
        // A missing user id reuses the auth_required code with a different message, so only the
        // message tells it apart from the check above.
        var callerUserId = identity.GetUserId(claimsPrincipal);
        if (string.IsNullOrEmpty(callerUserId))
        {
            return Result<CollectiveOpStatusResponse>.Failure(new Error("auth_required", "Unable to determine caller identity"));
        }

        // Identity is checked before input, so an unauthenticated call with an empty id gets
        // auth_required. Whitespace-only ids are rejected here, while the tenant and user checks
        // only reject null or empty values.
        if (string.IsNullOrWhiteSpace(request.OperationId))
        {
            return Result<CollectiveOpStatusResponse>.Failure(new Error("invalid_input", "OperationId is required"));
        }

        // Both constructor arguments are strings, so swapping user and tenant here would still
        // compile.
        var scope = new OperationScope(callerUserId, tenantId);
        var appResult = await statusHandler.StatusAsync(request.OperationId, scope, ct).ConfigureAwait(false);
        if (!appResult.IsSuccess)
        {
            // MapAppError also handles a null code through its default arm, yielding "Unknown
            // error".
            return Result<CollectiveOpStatusResponse>.Failure(CollectiveOpCommandMapping.MapAppError(appResult.Error!));
        }

        // The status enum goes out by name through ToString rather than as a number.
        var s = appResult.Value!;
        return Result<CollectiveOpStatusResponse>.Success(new CollectiveOpStatusResponse(
            s.OperationId, s.TenantId, s.Status.ToString(),
            s.Total, s.Achieved, s.Diverged, s.Failed, s.AchievedFraction,
            s.SlaBreachedAt, s.StalledAt));
    }
}

// ── Close ─────────────────────────────────────────────────────────────────────
[McpServerToolType]
public sealed class CollectiveOpCloseCommandTool(
    ValraVan.CollectiveOps.Application.CollectiveOpCloseHandler closeHandler,
    IIdentityProvider identity,
    IHttpContextAccessor http) : ICollectiveOpCloseCommandHandler
{
    [McpServerTool(Name = CollectiveOpCloseCommandDescriptor.Name, Title = CollectiveOpCloseCommandDescriptor.Description)]
    [Description(CollectiveOpCloseCommandDescriptor.Description)]
    [Authorize(Roles = "Tenant_User")]
    public async Task<Result<CollectiveOpCloseResponse>> HandleAsync(
        CollectiveOpCloseRequest request,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var claimsPrincipal = http.HttpContext?.User;
        if (claimsPrincipal is null or { Identity: null } or { Identity.IsAuthenticated: false })
        {
            return Result<CollectiveOpCloseResponse>.Failure(new Error("auth_required", "Authentication required"));
        }
        var tenantId = identity.GetTenantId(claimsPrincipal);
        if (string.IsNullOrEmpty(tenantId))
        {
            return Result<CollectiveOpCloseResponse>.Failure(new Error("no_tenant", "Authenticated user has no tenant claim"));
        }
        var callerUserId = identity.GetUserId(claimsPrincipal);
        if (string.IsNullOrEmpty(callerUserId))
        {
            return Result<CollectiveOpCloseResponse>.Failure(new Error("auth_required", "Unable to determine caller identity"));
        }

        // OperationId is checked before Reason, so a request missing both reports only the
        // OperationId error.
        if (string.IsNullOrWhiteSpace(request.OperationId))
        {
            return Result<CollectiveOpCloseResponse>.Failure(new Error("invalid_input", "OperationId is required"));
        }
        if (string.IsNullOrWhiteSpace(request.Reason))
        {
            return Result<CollectiveOpCloseResponse>.Failure(new Error("invalid_input", "Reason is required"));
        }

        var scope = new OperationScope(callerUserId, tenantId);
        // The reason is passed as given, without trimming, once it has passed the whitespace
        // check.
        var appResult = await closeHandler.CloseAsync(request.OperationId, request.Reason, scope, ct).ConfigureAwait(false);
        if (!appResult.IsSuccess)
        {
            return Result<CollectiveOpCloseResponse>.Failure(CollectiveOpCommandMapping.MapAppError(appResult.Error!));
        }

        // Status is passed on unchanged here, unlike the status and re-elect tools, which call
        // ToString on it.
        return Result<CollectiveOpCloseResponse>.Success(
            new CollectiveOpCloseResponse(appResult.Value!.OperationId, appResult.Value!.Status));
    }
}

// ── Re-elect ──────────────────────────────────────────────────────────────────
[McpServerToolType]
public sealed class CollectiveOpReElectCommandTool(
    ValraVan.CollectiveOps.Application.CollectiveOpReElectHandler reElectHandler,
    IIdentityProvider identity,
    IHttpContextAccessor http) : ICollectiveOpReElectCommandHandler
{
    [McpServerTool(Name = CollectiveOpReElectCommandDescriptor.Name, Title = CollectiveOpReElectCommandDescriptor.Description)]
    [Description(CollectiveOpReElectCommandDescriptor.Description)]
    [Authorize(Roles = "Tenant_User")]
    public async Task<Result<CollectiveOpReElectResponse>> HandleAsync(
        CollectiveOpReElectRequest request,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var claimsPrincipal = http.HttpContext?.User;
        if (claimsPrincipal is null or { Identity: null } or { Identity.IsAuthenticated: false })
        {
            return Result<CollectiveOpReElectResponse>.Failure(new Error("auth_required", "Authentication required"));
        }
        var tenantId = identity.GetTenantId(claimsPrincipal);
        if (string.IsNullOrEmpty(tenantId))
        {
            return Result<CollectiveOpReElectResponse>.Failure(new Error("no_tenant", "Authenticated user has no tenant claim"));
        }
        var callerUserId = identity.GetUserId(claimsPrincipal);
        if (string.IsNullOrEmpty(callerUserId))
        {
            return Result<CollectiveOpReElectResponse>.Failure(new Error("auth_required", "Unable to determine caller identity"));
        }

        if (string.IsNullOrWhiteSpace(request.OperationId))
        {
            return Result<CollectiveOpReElectResponse>.Failure(new Error("invalid_input", "OperationId is required"));
        }

        var scope = new OperationScope(callerUserId, tenantId);
        var appResult = await reElectHandler.ReElectAsync(request.OperationId, scope, ct).ConfigureAwait(false);
        if (!appResult.IsSuccess)
        {
            return Result<CollectiveOpReElectResponse>.Failure(CollectiveOpCommandMapping.MapAppError(appResult.Error!));
        }

        // Copies the same counters as the status tool's response but omits SlaBreachedAt and
        // StalledAt.
        var s = appResult.Value!;
        return Result<CollectiveOpReElectResponse>.Success(new CollectiveOpReElectResponse(
            s.OperationId, s.TenantId, s.Status.ToString(),
            s.Total, s.Achieved, s.Diverged, s.Failed, s.AchievedFraction));
    }
}

// ── Mapping helper ────────────────────────────────────────────────────────────
internal static class CollectiveOpCommandMapping
{
    /// <summary>
    /// Matches the code exactly and case-sensitively. Several codes share invalid_input and differ
    /// only in their message. Any other code becomes internal_error, with the raw code kept as the
    /// message. For example, "E_NOT_STANDING" gives invalid_input, while an unlisted "E_TIMEOUT"
    /// gives internal_error with the message "E_TIMEOUT".
    /// </summary>
    internal static Error MapAppError(string appError) => appError switch
    {
        "E_OP_NOT_FOUND" => new Error("not_found", "Operation not found"),
        "E_OP_UNAUTHORIZED" => new Error("forbidden", "Not permitted to perform this operation"),
        "E_MANDATE_ALL_INELIGIBLE" => new Error("invalid_input", "One or more selected members are ineligible (mandate-all policy aborted)"),
        "E_NO_DRIVER" => new Error("invalid_input", "No driver registered for this action"),
        "E_ACTION_UNRESOLVABLE" => new Error("invalid_input", "Action target is not resolvable"),
        "E_OTP_NOT_BATCHABLE" => new Error("invalid_input", "Action requires OTP and cannot be batched"),
        "E_NOT_STANDING" => new Error("invalid_input", "Only a standing operation can be re-elected"),
        _ => new Error("internal_error", appError ?? "Unknown error"),
    };
}
