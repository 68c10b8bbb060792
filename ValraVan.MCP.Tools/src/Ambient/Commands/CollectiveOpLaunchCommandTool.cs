/*
 * Launches a collective operation over MCP. It first runs the same authentication, tenant and user
 * checks as the approve tool. It then validates the scheme and transition, the predicate lengths,
 * the threshold range and the mode and policy strings. From these it builds a LifecycleActionRef,
 * a Goal and a LaunchCmd, which go with an OperationScope to the launch handler. Each check
 * returns a Result failure at the first problem, so later checks see only input that passed the
 * earlier ones. Unlike approve, the response is copied from the handler's summary, so the tenant,
 * status and counters come from the handler rather than from the request.
 */
using ValraVan.Identity.Abstractions;
using ValraVan.CollectiveOps.Abstractions;
using ValraVan.SharedKernel;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>
/// MCP tool that launches a collective operation: executes a declared lifecycle
/// transition on the elected entities of an entity scheme and tracks progress
/// towards a target predicate.
/// Tenant scoping follows the standard pattern of every CollectiveOps tool:
/// <c>no_tenant</c> fail-closed when the JWT carries no tenant claim,
/// <c>auth_required</c> when no authenticated principal is present.
/// </summary>
public sealed class CollectiveOpLaunchCommandTool : ICollectiveOpLaunchCommandHandler
{
    private readonly ValraVan.CollectiveOps.Application.CollectiveOpLaunchHandler _handler;
    private readonly IIdentityProvider _identity;
    private readonly Microsoft.AspNetCore.Http.IHttpContextAccessor _http;

    private const int MaxPredicateLength = 2048;

    public CollectiveOpLaunchCommandTool(
        ValraVan.CollectiveOps.Application.CollectiveOpLaunchHandler launchHandler,
        IIdentityProvider identity,
        Microsoft.AspNetCore.Http.IHttpContextAccessor http)
    {
        _handler = launchHandler;
        _identity = identity;
        _http = http;
    }

    public async Task<Result<CollectiveOpLaunchResponse>> HandleAsync(
        CollectiveOpLaunchRequest request,
        CancellationToken ct = default)
    {
        // A null request throws instead of returning a Result failure.
        ArgumentNullException.ThrowIfNull(request);

        // A missing HttpContext yields a null principal and therefore the auth_required failure.
        var principal = _http.HttpContext?.User;
        if (principal == null || principal.Identity?.IsAuthenticated != true)
        {
            return Result<CollectiveOpLaunchResponse>.Failure(
                new Error("auth_required", "Authentication required"));
        }

        // The tenant is checked before the user id, so a principal lacking both claims gets
        // no_tenant.
        var tenantId = _identity.GetTenantId(principal);
        if (string.IsNullOrEmpty(tenantId))
        {
            return Result<CollectiveOpLaunchResponse>.Failure(
                new Error("no_tenant", "Authenticated user has no tenant claim"));
        }

        var initiatedBy = _identity.GetUserId(principal);
        if (string.IsNullOrEmpty(initiatedBy))
        {
            return Result<CollectiveOpLaunchResponse>.Failure(
                new Error("auth_required", "Unable to determine caller identity"));
        }

        // Only SchemeId and Transition are required; the predicates, deadline and owner may be
        // null and are passed through unchanged.
        if (string.IsNullOrWhiteSpace(request.SchemeId)
            || string.IsNullOrWhiteSpace(request.Transition))
        {
            return Result<CollectiveOpLaunchResponse>.Failure(
                new Error("invalid_input", "SchemeId and Transition are required"));
        }

        // Predicates are text expressions; their length is capped.
        if (request.TargetPredicate?.Length > MaxPredicateLength)
        {
            return Result<CollectiveOpLaunchResponse>.Failure(
                new Error("invalid_input", "TargetPredicate exceeds the maximum allowed size"));
        }
        // For a null predicate the lifted comparison null > 2048 is false, so a missing
        // TargetPredicate or ElectionPredicate passes these caps; 2048 chars pass and 2049 fail.
        if (request.ElectionPredicate?.Length > MaxPredicateLength)
        {
            return Result<CollectiveOpLaunchResponse>.Failure(
                new Error("invalid_input", "ElectionPredicate exceeds the maximum allowed size"));
        }
        // Both bounds are inclusive: 0.0 and 1.0 are accepted, while 1.5 or -0.1 is rejected.
        if (request.Threshold < 0.0 || request.Threshold > 1.0)
        {
            return Result<CollectiveOpLaunchResponse>.Failure(
                new Error("invalid_input", "Threshold must be between 0.0 and 1.0"));
        }

        // Mode is parsed before policy, so when both are invalid the error names Mode.
        if (!TryParseMode(request.Mode, out var mode))
        {
            return Result<CollectiveOpLaunchResponse>.Failure(
                new Error("invalid_input", "Mode must be 'snapshot' or 'standing'"));
        }
        if (!TryParsePolicy(request.Policy, out var policy))
        {
            return Result<CollectiveOpLaunchResponse>.Failure(
                new Error("invalid_input", "Policy must be 'skip-failed' or 'mandate-all'"));
        }

        // SchemeId and Transition are passed as received, without trimming; only the whitespace
        // check above applies to them.
        var action = new LifecycleActionRef(request.SchemeId, request.Transition);
        // The Goal bundles target predicate, threshold, deadline and owner; TargetPredicate may
        // still be null here.
        var goal = new Goal(request.TargetPredicate, request.Threshold, request.Deadline, request.Owner);

        var cmd = new ValraVan.CollectiveOps.Application.LaunchCmd(
            action,
            goal,
            request.ElectionPredicate,
            mode,
            policy);

        // The scope takes the initiator first and the tenant second, in the same order as in the
        // approve tool.
        var scope = new OperationScope(initiatedBy, tenantId);
        var result = await _handler.LaunchAsync(cmd, scope, ct).ConfigureAwait(false);

        if (!result.IsSuccess)
        {
            return Result<CollectiveOpLaunchResponse>.Failure(CollectiveOpCommandMapping.MapAppError(result.Error));
        }

        var summary = result.Value;
        // Status is sent as the enum member name from ToString, and the counters and fraction are
        // copied unchanged from the handler's summary.
        return Result<CollectiveOpLaunchResponse>.Success(new CollectiveOpLaunchResponse(
            OperationId: summary.OperationId,
            TenantId: summary.TenantId,
            Status: summary.Status.ToString(),
            Total: summary.Total,
            Achieved: summary.Achieved,
            Diverged: summary.Diverged,
            Failed: summary.Failed,
            AchievedFraction: summary.AchievedFraction));
    }

    /// <summary>
    /// Matching ignores case, so "STANDING" gives Standing. Null, empty or whitespace input gives
    /// the Snapshot default, and any other text returns false.
    /// </summary>
    private static bool TryParseMode(string? s, out ElectionMode mode)
    {
        // The out value is set to Snapshot first, so it is defined even on the false return.
        mode = ElectionMode.Snapshot;
        if (string.IsNullOrWhiteSpace(s)) return true; // default
        if (string.Equals(s, "snapshot", StringComparison.OrdinalIgnoreCase))
        {
            mode = ElectionMode.Snapshot;
            return true;
        }
        if (string.Equals(s, "standing", StringComparison.OrdinalIgnoreCase))
        {
            mode = ElectionMode.Standing;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Matching ignores case, so "Mandate-All" gives MandateAll. Blank input gives SkipFailed, and
    /// the hyphen is required, so "mandate_all" returns false with policy left as SkipFailed.
    /// </summary>
    private static bool TryParsePolicy(string? s, out BatchPolicy policy)
    {
        policy = BatchPolicy.SkipFailed;
        if (string.IsNullOrWhiteSpace(s)) return true; // default
        if (string.Equals(s, "skip-failed", StringComparison.OrdinalIgnoreCase))
        {
            policy = BatchPolicy.SkipFailed;
            return true;
        }
        if (string.Equals(s, "mandate-all", StringComparison.OrdinalIgnoreCase))
        {
            policy = BatchPolicy.MandateAll;
            return true;
        }
        return false;
    }
}
