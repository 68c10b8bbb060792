using ValraVan.Workflow.Application;
using ValraVan.Identity.Abstractions;
using ValraVan.SharedKernel;
using Microsoft.AspNetCore.Http;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>
/// MCP tool for <c>workflow_rebuild</c>. Authenticated, drains the participant
/// log and projector-checkpoint topic into the Redis read model in a single
/// pass. Operators invoke this on a freshly-built empty cache (a brand-new
/// Redis on a rebuild, bootstrap) to recover the read-side projection
/// without walking the append-only log handler-by-handler; the core drain primitive used by this tool is <see cref="WorkflowReadModelRebuilder"/>.
///
/// <para>The corresponding supporting catalog (the set of registered
/// projectors / participant fold steps) is what the rebuilder consults to
/// know which projector to invoke per case — see its XML doc for the
/// projector contract.</para>
/// </summary>
public sealed class WorkflowRebuildCommandTool : IWorkflowRebuildCommandHandler
{
    private readonly WorkflowReadModelRebuilder _rebuilder;
    private readonly IIdentityProvider _identity;
    private readonly IHttpContextAccessor _http;

    public WorkflowRebuildCommandTool(
        WorkflowReadModelRebuilder rebuilder,
        IIdentityProvider identity,
        IHttpContextAccessor http)
    {
        _rebuilder = rebuilder;
        _identity = identity;
        _http = http;
    }

    /// <inheritdoc />
    public async Task<Result<WorkflowRebuildResponse>> HandleAsync(CancellationToken ct = default)
    {
        var user = _http.HttpContext?.User;
        if (user?.Identity?.IsAuthenticated != true)
        {
            return Result<WorkflowRebuildResponse>.Failure(new Error(
                "auth_required", "Authentication required"));
        }
        var tenantId = _identity.GetTenantId(user);
        if (string.IsNullOrEmpty(tenantId))
        {
            return Result<WorkflowRebuildResponse>.Failure(new Error(
                "no_tenant", "Authenticated user has no tenant claim"));
        }
        // The rebuild reads every tenant's events, so it is for operators: either admin role name.
        if (!user.IsInRole("admin") && !user.IsInRole("ValraVan-admin"))
        {
            return Result<WorkflowRebuildResponse>.Failure(new Error(
                "forbidden", "Workflow rebuild requires the admin role"));
        }

        var result = await _rebuilder.RebuildAsync(ct).ConfigureAwait(false);
        return Result<WorkflowRebuildResponse>.Success(new WorkflowRebuildResponse(
            Projected: result.Projected,
            Missing: result.Missing));
    }
}
