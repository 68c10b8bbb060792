/*
 * Creates or replaces a tenant automation rule supplied as JSON. After the authentication and
 * tenant gates, the text is size-checked, deserialized with the workflow serializer options and
 * required to carry an Id. It is then rewritten to the caller's tenant and checked against the
 * workflow definitions through AutomationRuleValidation, so a rule rejected there never reaches
 * the rule store.
 */
using System.Text.Json;
using ValraVan.SharedKernel;
using ValraVan.Workflow.Abstractions;
using ValraVan.Workflow.Application;
using ValraVan.Identity.Abstractions;
using Microsoft.AspNetCore.Http;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>Concrete implementation of <see cref="IAutomationRuleUpsertCommandHandler"/>.</summary>
public sealed class AutomationRuleUpsertCommandTool : IAutomationRuleUpsertCommandHandler
{
    private readonly IAutomationRuleStore store;
    /// <summary>
    /// This store is only passed to the validation step and is never written here.
    /// </summary>
    private readonly IWorkflowDefinitionStore definitions;
    private readonly IIdentityProvider identity;
    private readonly IHttpContextAccessor http;

    /// <summary>Hard cap on <see cref="AutomationRuleUpsertRequest.RuleJson"/>.</summary>
    private const int MaxRuleJsonLength = 262_144;

    public AutomationRuleUpsertCommandTool(
        IAutomationRuleStore store,
        IWorkflowDefinitionStore definitions,
        IIdentityProvider identity,
        IHttpContextAccessor http)
    {
        this.store = store;
        this.definitions = definitions;
        this.identity = identity;
        this.http = http;
    }

    public async Task<Result<AutomationRuleUpsertResponse>> HandleAsync(
        AutomationRuleUpsertRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var user = http.HttpContext?.User;
        if (user?.Identity?.IsAuthenticated != true)
            return Result<AutomationRuleUpsertResponse>.Failure(new Error("auth_required", "Authentication required"));

        var tenantId = identity.GetTenantId(user);
        if (string.IsNullOrEmpty(tenantId))
            return Result<AutomationRuleUpsertResponse>.Failure(new Error("no_tenant", "Authenticated user has no tenant claim"));

        // The cap counts UTF-16 characters, not bytes: 262,144 is 256 × 1024, so a
        // 262,144-character string passes and one more character fails, while multi-byte text can
        // pass and still exceed 256 KB when encoded as UTF-8.
        if (string.IsNullOrWhiteSpace(request.RuleJson) || request.RuleJson.Length > MaxRuleJsonLength)
            return Result<AutomationRuleUpsertResponse>.Failure(new Error(
                "invalid_input", "ruleJson is required and must be under 256 KB"));

        AutomationRule? rule;
        try
        {
            rule = JsonSerializer.Deserialize<AutomationRule>(request.RuleJson, WorkflowSerialization.Options);
        }
        catch (Exception ex)
        {
            // Any exception raised while deserializing becomes invalid_input, with the exception's
            // message appended.
            return Result<AutomationRuleUpsertResponse>.Failure(new Error("invalid_input", "ruleJson invalid: " + ex.Message));
        }

        // JsonSerializer returns null for the JSON literal null, which is why the null test sits
        // alongside the Id test.
        if (rule is null || string.IsNullOrWhiteSpace(rule.Id))
            return Result<AutomationRuleUpsertResponse>.Failure(new Error(
                "invalid_input", "ruleJson must deserialize to a rule with a non-empty Id"));

        // Always stamped with the authenticated tenant, whatever the JSON says.
        var stamped = rule with { TenantId = tenantId };

        // Validation sees the stamped copy with the caller's tenant. A non-null string is the
        // reason for rejection and is returned as the error message, and the rule is not saved.
        var unstartableError = await AutomationRuleValidation.FirstUnstartableActionAsync(definitions, stamped, ct)
            .ConfigureAwait(false);
        if (unstartableError is not null)
            return Result<AutomationRuleUpsertResponse>.Failure(new Error("invalid_input", unstartableError));

        await store.UpsertAsync(stamped, ct).ConfigureAwait(false);
        // The returned id is the stamped rule's Id, taken from the JSON without trimming.
        return Result<AutomationRuleUpsertResponse>.Success(new AutomationRuleUpsertResponse(stamped.Id));
    }
}
