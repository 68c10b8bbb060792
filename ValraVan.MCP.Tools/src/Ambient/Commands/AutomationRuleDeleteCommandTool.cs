/*
 * Deletes one automation rule for the caller's tenant. The request passes authentication, tenant
 * resolution and id checks in that order, and each failure comes back as a Result error rather
 * than an exception.
 */
using ValraVan.SharedKernel;
using ValraVan.Workflow.Abstractions;
using ValraVan.Identity.Abstractions;
using Microsoft.AspNetCore.Http;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>Concrete implementation of <see cref="IAutomationRuleDeleteCommandHandler"/>.</summary>
public sealed class AutomationRuleDeleteCommandTool : IAutomationRuleDeleteCommandHandler
{
    private readonly IAutomationRuleStore store;
    private readonly IIdentityProvider identity;
    private readonly IHttpContextAccessor http;

    public AutomationRuleDeleteCommandTool(
        IAutomationRuleStore store,
        IIdentityProvider identity,
        IHttpContextAccessor http)
    {
        this.store = store;
        this.identity = identity;
        this.http = http;
    }

    public async Task<Result<AutomationRuleDeleteResponse>> HandleAsync(
        AutomationRuleDeleteRequest request, CancellationToken ct = default)
    {
        // A null request throws, but every other bad input comes back as a failed Result.
        ArgumentNullException.ThrowIfNull(request);

        var user = http.HttpContext?.User;
        if (user?.Identity?.IsAuthenticated != true)
            return Result<AutomationRuleDeleteResponse>.Failure(new Error("auth_required", "Authentication required"));

        var tenantId = identity.GetTenantId(user);
        if (string.IsNullOrEmpty(tenantId))
            return Result<AutomationRuleDeleteResponse>.Failure(new Error("no_tenant", "Authenticated user has no tenant claim"));

        // This check runs only after authentication, so an anonymous call with a blank id gets
        // auth_required, not invalid_input.
        if (string.IsNullOrWhiteSpace(request.Id))
            return Result<AutomationRuleDeleteResponse>.Failure(new Error("invalid_input", "id is required"));

        // Scoped by the authenticated tenant.
        var removed = await store.DeleteAsync(tenantId, request.Id, ct).ConfigureAwait(false);
        // The call succeeds whatever the store reports, and the store's flag is echoed in the
        // response rather than turned into an error.
        return Result<AutomationRuleDeleteResponse>.Success(new AutomationRuleDeleteResponse(request.Id, removed));
    }
}
