/*
 * Lists the automation rules of the caller's tenant, behind the same authentication and
 * tenant-claim gates as the other rule commands. There is no request object, so no other input can
 * be invalid.
 */
using ValraVan.SharedKernel;
using ValraVan.Workflow.Abstractions;
using ValraVan.Identity.Abstractions;
using Microsoft.AspNetCore.Http;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>Concrete implementation of <see cref="IAutomationRuleListCommandHandler"/>.</summary>
public sealed class AutomationRuleListCommandTool : IAutomationRuleListCommandHandler
{
    private readonly IAutomationRuleStore store;
    private readonly IIdentityProvider identity;
    private readonly IHttpContextAccessor http;

    public AutomationRuleListCommandTool(
        IAutomationRuleStore store,
        IIdentityProvider identity,
        IHttpContextAccessor http)
    {
        this.store = store;
        this.identity = identity;
        this.http = http;
    }

    public async Task<Result<AutomationRuleListResponse>> HandleAsync(CancellationToken ct = default)
    {
        var user = http.HttpContext?.User;
        // A missing HTTP context, a null principal and an unauthenticated identity all reduce to
        // null or false here, and the != true test turns each of them into auth_required.
        if (user?.Identity?.IsAuthenticated != true)
            return Result<AutomationRuleListResponse>.Failure(new Error("auth_required", "Authentication required"));

        var tenantId = identity.GetTenantId(user);
        if (string.IsNullOrEmpty(tenantId))
            return Result<AutomationRuleListResponse>.Failure(new Error("no_tenant", "Authenticated user has no tenant claim"));

        var items = await store.ListAsync(tenantId, ct).ConfigureAwait(false);
        // The store's items are wrapped as they come, with no filtering or paging here.
        return Result<AutomationRuleListResponse>.Success(new AutomationRuleListResponse(items));
    }
}
