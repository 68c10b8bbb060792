/*
 * Wraps five validation-rule commands as MCP tools: publish, list, dry run, promote and retire.
 * Each tool builds a request record from its arguments, awaits one injected handler with the
 * caller's CancellationToken and returns the result through SemanticToolResponse.FromResult.
 * Arguments are forwarded without parsing or validation, so the lint findings, tenant scoping and
 * admin gating described to clients come from the handlers, not from this class. The only state is
 * the five handlers assigned in the constructor.
 */
using System.Security.Claims;
using System.ComponentModel;
using ValraVan.MCP.Tools.McpTools.Ambient.Commands;
using ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure;
using Microsoft.AspNetCore.Authorization;
using ModelContextProtocol.Server;

namespace ValraVan.MCP.Tools.McpTools.Ambient;

/// <summary>
/// Governed dynamic validation rules: author against any plugin's
/// declared attributes, lint gates publication, dry-run measures impact before
/// anything is enforced, and promotion warn → block is an admin-gated command.
/// </summary>
[Authorize]
[McpServerToolType]
public sealed class ValidationRuleTools
{
    private IValidationRulePublishCommandHandler _publishHandler;
    private IValidationRuleListCommandHandler _listHandler;
    private IValidationRuleDryRunCommandHandler _dryRunHandler;
    private IValidationRulePromoteCommandHandler _promoteHandler;
    private IValidationRuleRetireCommandHandler _retireHandler;

    public ValidationRuleTools(
        IValidationRulePublishCommandHandler publish,
        IValidationRuleListCommandHandler list,
        IValidationRuleDryRunCommandHandler dryRun,
        IValidationRulePromoteCommandHandler promote,
        IValidationRuleRetireCommandHandler retire)
    {
        // These assignments have no null checks, so a null handler would show up only as an
        // exception when its tool runs.
        _publishHandler = publish;
        _listHandler = list;
        _dryRunHandler = dryRun;
        _promoteHandler = promote;
        _retireHandler = retire;
    }

    /// <summary>
    /// Publish is marked ReadOnly = false because it changes state, while list and dry run below
    /// are marked ReadOnly = true.
    /// </summary>
    [McpServerTool(Title = "ValidationRulePublish", ReadOnly = false)]
    [Description("Publish a validation rule as the NEXT immutable version under your tenant — LINT-GATED:\r\nunknown target, undeclared condition variable, bad params, or non-boolean condition ⇒ findings returned,\r\nrule NOT stored. Rules enter at 'warn' severity by convention; promote to 'block' only after a dry-run.\r\n\r\nArgs: ruleJson — the full rule as JSON: { code, pluginKey, target:{kind:'attribute'|'field', code}, kind:\r\n'required'|'pattern'|'range'|'checksum'|'crossField', params:{...}, condition (NReco predicate or null),\r\nseverity:'warn'|'block', message:{locale:text}, enforcement:['editor'|'gate'|'projection'] }.\r\nReturns: Published, Version, LintFindings[].")]
    public async Task<string> validation_rule_publish(
        [Description("The full rule as JSON")] string ruleJson, CancellationToken ct = default)
    {
        // ruleJson is passed on as an unparsed string, so malformed JSON is not caught here; the
        // token from the MCP request flows through so the handler can observe cancellation.
        var r = await _publishHandler.HandleAsync(new ValidationRulePublishRequest(ruleJson), ct).ConfigureAwait(false);
        return SemanticToolResponse.FromResult(r);
    }

    [McpServerTool(Title = "ValidationRuleList", ReadOnly = true)]
    [Description("List the tenant's ACTIVE validation rules for one plugin (latest non-retired versions).\r\n\r\nArgs: pluginKey ('products', 'accounts', …).\r\nReturns: Rules[] (code, version, target, kind, severity, condition).")]
    public async Task<string> validation_rule_list(
        [Description("Plugin key, e.g. 'products'")] string pluginKey, CancellationToken ct = default)
    {
        // pluginKey goes through with no trimming or case folding, so 'Products' and 'products'
        // reach the handler as different strings.
        var r = await _listHandler.HandleAsync(new ValidationRuleListRequest(pluginKey), ct).ConfigureAwait(false);
        return SemanticToolResponse.FromResult(r);
    }

    [McpServerTool(Title = "ValidationRuleDryRun", ReadOnly = true)]
    [Description("Measure a rule's impact WITHOUT enforcing anything (ADR D4): evaluates the rule across up\r\nto 'limit' of the plugin's entities and reports how many it applies to and how many it would fail, with\r\nsampled reasons. Pass ruleCode for a published rule, or ruleJson for a draft (draft lints first).\r\n\r\nArgs: ruleCode (published) XOR ruleJson (draft); limit (default 500, max 5000).\r\nReturns: RuleCode, Swept, Applicable, Violated, Samples[] (entityId: reason).")]
    public async Task<string> validation_rule_dry_run(
        [Description("Code of a published rule (omit when passing ruleJson)")] string? ruleCode = null,
        [Description("A draft rule as JSON (omit when passing ruleCode)")] string? ruleJson = null,
        [Description("Max entities to sweep (default 500)")] int limit = 500, CancellationToken ct = default)
    {
        // ruleCode and ruleJson are both optional and forwarded side by side, so supplying both or
        // neither is not refused here. limit is not clamped either: a limit of 10000 arrives as
        // 10000, even though the description mentions a 5000 maximum.
        var r = await _dryRunHandler.HandleAsync(new ValidationRuleDryRunRequest(ruleCode, ruleJson, limit), ct).ConfigureAwait(false);
        return SemanticToolResponse.FromResult(r);
    }

    [McpServerTool(Title = "ValidationRulePromote", ReadOnly = false)]
    [Description("Promote a rule warn → block (ADMIN-GATED — the governed act that makes it enforce at the\r\ngate). Publishes a new lint-gated version; take the decision with a dry-run number in hand.\r\n\r\nArgs: ruleCode.\r\nReturns: Published, Version, LintFindings[].")]
    public async Task<string> validation_rule_promote(
        [Description("Code of the rule to promote")] string ruleCode, CancellationToken ct = default)
    {
        // Promote and retire build the same ValidationRuleCodeRequest from just the rule code, so
        // the action taken depends only on which handler receives it.
        var r = await _promoteHandler.HandleAsync(new ValidationRuleCodeRequest(ruleCode), ct).ConfigureAwait(false);
        return SemanticToolResponse.FromResult(r);
    }

    [McpServerTool(Title = "ValidationRuleRetire", ReadOnly = false)]
    [Description("Retire a rule (ADMIN-GATED): appends a tombstone version — the rule stops evaluating\r\neverywhere, its version history stays auditable. No hard delete, by design.\r\n\r\nArgs: ruleCode.\r\nReturns: Published, Version, LintFindings[].")]
    public async Task<string> validation_rule_retire(
        [Description("Code of the rule to retire")] string ruleCode, CancellationToken ct = default)
    {
        // Only the rule code is forwarded, and an empty or unknown code is not checked before the
        // handler runs.
        var r = await _retireHandler.HandleAsync(new ValidationRuleCodeRequest(ruleCode), ct).ConfigureAwait(false);
        return SemanticToolResponse.FromResult(r);
    }
}
