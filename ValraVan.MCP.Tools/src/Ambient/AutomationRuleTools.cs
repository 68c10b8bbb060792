/*
 * Exposes automation rules as four MCP tools, each forwarding its arguments to a dedicated command
 * handler and returning the Result through SemanticToolResponse.FromResult. Upsert takes the whole
 * rule as a raw JSON string, and reading that JSON is the handler's work. Delete and platform
 * enable take a rule id. List passes only the cancellation token.
 */
using System.ComponentModel;
using Microsoft.AspNetCore.Authorization;
using ModelContextProtocol.Server;
using ValraVan.MCP.Tools.McpTools.Ambient.Commands;

namespace ValraVan.MCP.Tools.McpTools.Ambient;

/// <summary>MCP face of the automation rules (ADR-050): upsert, delete, platform enable, list.</summary>
[Authorize]
[McpServerToolType]
public sealed class AutomationRuleTools(
    IAutomationRuleUpsertCommandHandler upsertHandler,
    IAutomationRuleDeleteCommandHandler deleteHandler,
    IAutomationRulePlatformEnableCommandHandler enableHandler,
    IAutomationRuleListCommandHandler listHandler)
{
    [Description("Create or replace an automation rule from its JSON definition. Returns the rule id.")]
    [McpServerTool(Title = "AutomationRuleUpsert", ReadOnly = false)]
    public async Task<string> automation_rule_upsert(
        [Description("The rule as JSON")] string ruleJson, CancellationToken ct = default)
        => SemanticToolResponse.FromResult(await upsertHandler.HandleAsync(
            new AutomationRuleUpsertRequest(ruleJson), ct).ConfigureAwait(false));

    /// <summary>
    /// Among these four tools only delete carries the Destructive flag.
    /// </summary>
    [Description("Delete an automation rule by id.")]
    [McpServerTool(Title = "AutomationRuleDelete", ReadOnly = false, Destructive = true)]
    public async Task<string> automation_rule_delete(string id, CancellationToken ct = default)
        => SemanticToolResponse.FromResult(await deleteHandler.HandleAsync(
            new AutomationRuleDeleteRequest(id), ct).ConfigureAwait(false));

    /// <summary>
    /// enabled carries the desired state rather than a toggle, so calling twice with the same value
    /// asks for the same state; whether the id names a platform rule is left to the handler.
    /// </summary>
    [Description("Switch a platform automation rule on or off for the calling tenant.")]
    [McpServerTool(Title = "AutomationRulePlatformEnable", ReadOnly = false)]
    public async Task<string> automation_rule_platform_enable(string id, bool enabled, CancellationToken ct = default)
        => SemanticToolResponse.FromResult(await enableHandler.HandleAsync(
            new AutomationRulePlatformEnableRequest(id, enabled), ct).ConfigureAwait(false));

    /// <summary>
    /// The only read-only tool of the four, and the only handler called without a request record.
    /// </summary>
    [Description("List the automation rules visible to the calling tenant.")]
    [McpServerTool(Title = "AutomationRuleList", ReadOnly = true)]
    public async Task<string> automation_rule_list(CancellationToken ct = default)
        => SemanticToolResponse.FromResult(await listHandler.HandleAsync(ct).ConfigureAwait(false));
}
