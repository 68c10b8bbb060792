/*
 * Three command handlers let an authenticated caller list, fetch or retire the workflow
 * definitions that apply to their tenant. Each handler reads the caller from the current HTTP
 * context and returns an auth_required or no_tenant failure when there is no authenticated user or
 * no tenant id. The list and get handlers then ask WorkflowDefinitionVisibility which definitions
 * the tenant can see, using the definition store. The retire handler also requires the admin or
 * ValraVan-admin role, then passes the tenant id and key to the authoring service. Expected
 * problems come back as Result failures with a code and message, while a null request throws.
 */
using ValraVan.SharedKernel;
using ValraVan.Workflow.Abstractions;
using ValraVan.Workflow.Application;
using ValraVan.Identity.Abstractions;
using Microsoft.AspNetCore.Http;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>Read = lenient (any authenticated); Retire = admin.</summary>
public sealed class WorkflowDefinitionListCommandTool : IWorkflowDefinitionListCommandHandler
{
    private readonly IWorkflowDefinitionStore Store;
    private readonly IIdentityProvider Identity;
    private readonly IHttpContextAccessor Http;

    public WorkflowDefinitionListCommandTool(IWorkflowDefinitionStore store, IIdentityProvider identity, IHttpContextAccessor http)
    {
        Store = store;
        Identity = identity;
        Http = http;
    }

    public async Task<Result<WorkflowDefinitionListResponse>> HandleAsync(CancellationToken ct = default)
    {
        var user = Http.HttpContext?.User;
        // The `!= true` test rejects both a null Identity and an unauthenticated one in a single
        // check.
        if (user is null || user.Identity?.IsAuthenticated != true) return Result<WorkflowDefinitionListResponse>.Failure(new Error("auth_required", "Authentication required"));
        var tenantId = Identity.GetTenantId(user);
        // A tenant id that is null or empty is rejected here, so the visibility lookup only ever
        // receives a non-empty tenant.
        if (string.IsNullOrEmpty(tenantId)) return Result<WorkflowDefinitionListResponse>.Failure(new Error("no_tenant", "Authenticated user has no tenant claim"));
        // Overlap resolution is centralized (WorkflowDefinitionVisibility) — never here.
        var visible = await WorkflowDefinitionVisibility.ListVisibleAsync(Store, tenantId, ct).ConfigureAwait(false);
        // Each visible entry becomes one summary, and the list keeps the order that
        // ListVisibleAsync returns.
        return Result<WorkflowDefinitionListResponse>.Success(new WorkflowDefinitionListResponse(visible.Select(Summary).ToList()));
    }

    /// <summary>
    /// Counts come straight from the definition. For example, 5 nodes of which 2 are gateways, plus
    /// 6 transitions, give a summary with 5, 6 and 2 in that order, followed by whether the
    /// definition comes from the platform.
    /// </summary>
    private static WorkflowDefinitionSummary Summary(ScopedWorkflowDefinition d) => new(
        d.Version.Definition.Key, d.Version.Version,
        d.Version.Definition.Nodes.Count, d.Version.Definition.Transitions.Count,
        d.Version.Definition.Nodes.Count(static n => n.IsGateway), d.IsPlatform);
}

public sealed class WorkflowDefinitionGetCommandTool : IWorkflowDefinitionGetCommandHandler
{
    private readonly IWorkflowDefinitionStore Store;
    private readonly IIdentityProvider Identity;
    private readonly IHttpContextAccessor Http;

    public WorkflowDefinitionGetCommandTool(IWorkflowDefinitionStore store, IIdentityProvider identity, IHttpContextAccessor http)
    {
        Store = store;
        Identity = identity;
        Http = http;
    }

    public async Task<Result<WorkflowDefinitionGetResponse>> HandleAsync(WorkflowDefinitionGetRequest request, CancellationToken ct = default)
    {
        // A null request is a programming error and throws, whereas a missing key below is an
        // ordinary invalid_input failure.
        ArgumentNullException.ThrowIfNull(request);
        var user = Http.HttpContext?.User;
        if (user is null || user.Identity?.IsAuthenticated != true) return Result<WorkflowDefinitionGetResponse>.Failure(new Error("auth_required", "Authentication required"));
        var tenantId = Identity.GetTenantId(user);
        if (string.IsNullOrEmpty(tenantId)) return Result<WorkflowDefinitionGetResponse>.Failure(new Error("no_tenant", "Authenticated user has no tenant claim"));
        // A key that is empty or only whitespace is rejected before any store access.
        if (string.IsNullOrWhiteSpace(request.Key)) return Result<WorkflowDefinitionGetResponse>.Failure(new Error("invalid_input", "key is required"));
        var scoped = await WorkflowDefinitionVisibility.GetVisibleAsync(Store, tenantId, request.Key, ct).ConfigureAwait(false);
        // A null result means no definition with this key is visible to the tenant.
        if (scoped is null) return Result<WorkflowDefinitionGetResponse>.Failure(new Error("not_found", $"No active definition '{request.Key}'."));
        // The definition body is returned as a JSON string built with
        // WorkflowSerialization.Options, next to its version, its retired flag and whether it is
        // platform-owned.
        return Result<WorkflowDefinitionGetResponse>.Success(new WorkflowDefinitionGetResponse(
            scoped.Version.Definition.Key, scoped.Version.Version, scoped.Version.Retired,
            System.Text.Json.JsonSerializer.Serialize(scoped.Version.Definition, WorkflowSerialization.Options),
            scoped.IsPlatform));
    }
}

/// <summary>Retire (admin). Resolves the caller's *tenant-owned* version so a platform
/// default is never retirable by a tenant — it stays, shadowed, until retired in the
/// platform tenant (the platform-owned adopt-or-retire model).</summary>
public sealed class WorkflowDefinitionRetireCommandTool : IWorkflowDefinitionRetireCommandHandler
{
    private readonly WorkflowDefinitionAuthoringService Authoring;
    private readonly IIdentityProvider Identity;
    private readonly IHttpContextAccessor Http;

    public WorkflowDefinitionRetireCommandTool(WorkflowDefinitionAuthoringService authoring, IIdentityProvider identity, IHttpContextAccessor http)
    {
        Authoring = authoring;
        Identity = identity;
        Http = http;
    }

    public async Task<Result<WorkflowDefinitionRetireResponse>> HandleAsync(WorkflowDefinitionRetireRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var user = Http.HttpContext?.User;
        if (user is null || user.Identity?.IsAuthenticated != true) return Result<WorkflowDefinitionRetireResponse>.Failure(new Error("auth_required", "Authentication required"));
        var tenantId = Identity.GetTenantId(user);
        if (string.IsNullOrEmpty(tenantId)) return Result<WorkflowDefinitionRetireResponse>.Failure(new Error("no_tenant", "Authenticated user has no tenant claim"));
        // The role check comes after authentication and tenant resolution, so an unauthenticated
        // caller gets auth_required rather than forbidden. Holding either role name is enough.
        if (!user.IsInRole("admin") && !user.IsInRole("ValraVan-admin")) return Result<WorkflowDefinitionRetireResponse>.Failure(new Error("forbidden", "Process definition retire requires the admin role"));
        if (string.IsNullOrWhiteSpace(request.Key)) return Result<WorkflowDefinitionRetireResponse>.Failure(new Error("invalid_input", "key is required"));
        // Only the caller's own tenant id is passed, so the retire acts on that tenant's version
        // of the key.
        var r = await Authoring.RetireAsync(tenantId, request.Key, ct).ConfigureAwait(false);
        // Each finding is flattened into one "Severity:Code:Message" string, for example
        // "Error:X1:missing node".
        return Result<WorkflowDefinitionRetireResponse>.Success(new WorkflowDefinitionRetireResponse(r.Published, r.Version, r.Findings.Select(f => $"{f.Severity}:{f.Code}:{f.Message}").ToList()));
    }
}
