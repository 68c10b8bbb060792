/*
 * Switches the Enabled flag of a rule held in the Platform scope rather than in a tenant. The
 * caller must be authenticated, carry a tenant claim and hold either admin role. The rule is then
 * looked up by its trimmed id, and the store is written only when the flag actually changes, so a
 * repeated call still succeeds without rewriting the record.
 */
using ValraVan.SharedKernel;
using ValraVan.Workflow.Abstractions;
using ValraVan.Identity.Abstractions;
using Microsoft.AspNetCore.Http;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>
/// Concrete implementation of <see cref="IAutomationRulePlatformEnableCommandHandler"/>.
/// Turns one of this product's shipped platform rules on, or off.
/// </summary>
public sealed class AutomationRulePlatformEnableCommandTool : IAutomationRulePlatformEnableCommandHandler
{
    private readonly IAutomationRuleStore store;
    private readonly IIdentityProvider identity;
    private readonly IHttpContextAccessor http;

    public AutomationRulePlatformEnableCommandTool(
        IAutomationRuleStore store,
        IIdentityProvider identity,
        IHttpContextAccessor http)
    {
        this.store = store;
        this.identity = identity;
        this.http = http;
    }

    public async Task<Result<AutomationRulePlatformEnableResponse>> HandleAsync(
        AutomationRulePlatformEnableRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var user = http.HttpContext?.User;
        if (user?.Identity?.IsAuthenticated != true)
            return Result<AutomationRulePlatformEnableResponse>.Failure(new Error("auth_required", "Authentication required"));

        var tenantId = identity.GetTenantId(user);
        if (string.IsNullOrEmpty(tenantId))
            return Result<AutomationRulePlatformEnableResponse>.Failure(new Error("no_tenant", "Authenticated user has no tenant claim"));

        // Deliberately narrower than the tenant-layer upsert: changing a
        // Platform-layer record requires the admin role.
        if (!user.IsInRole("admin") && !user.IsInRole("ValraVan-admin"))
            return Result<AutomationRulePlatformEnableResponse>.Failure(new Error("forbidden", "Changing a platform rule requires the admin role"));

        // The id is checked after the role, so a caller without an admin role gets forbidden even
        // when the id is blank.
        if (string.IsNullOrWhiteSpace(request.Id))
            return Result<AutomationRulePlatformEnableResponse>.Failure(new Error("invalid_input", "id is required"));

        // The id is trimmed for the lookup, so a request for ' rule-a ' finds 'rule-a', though the
        // not_found message quotes the untrimmed input. The tenant id gates the call but plays no
        // part in the lookup.
        var rule = await store.GetAsync(WorkflowScope.Platform, request.Id.Trim(), ct).ConfigureAwait(false);
        if (rule is null)
            return Result<AutomationRulePlatformEnableResponse>.Failure(new Error(
                "not_found", "'" + request.Id + "' is not a rule this product ships, so there is nothing here to switch."));

        // The with-expression carries every other field over unchanged, so only Enabled differs in
        // the stored record.
        if (rule.Enabled != request.Enabled)
            await store.UpsertAsync(rule with { Enabled = request.Enabled }, ct).ConfigureAwait(false);

        // The response uses the stored rule's Id rather than the request's, so it carries the
        // trimmed id.
        return Result<AutomationRulePlatformEnableResponse>.Success(
            new AutomationRulePlatformEnableResponse(rule.Id, request.Enabled));
    }
}
