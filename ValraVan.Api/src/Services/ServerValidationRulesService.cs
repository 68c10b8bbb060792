using ValraVan.Application.Audit;
using ValraVan.Plugin.Abstractions.Validation;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Services;
using ValraVan.Validation.Application;
using Microsoft.Extensions.Logging;

namespace ValraVan.Api.Services;

/// <summary>
/// Admin-plane authoring facade (ADR-0014) — the server twin of the Tauri
/// <c>ValidationRulesService</c>, over the very same Application seams (authoring / store /
/// evaluator / contributors), so the web gets version + lint + dry-run + promote/retire with
/// zero forking. Every method resolves the operator's tenant from <see cref="IIdentityContext"/>
/// (the <c>/api/taxonomy</c> pattern); a missing identity fails closed.
/// </summary>
public sealed class ServerValidationRulesService : IUiValidationRulesService
{
    private readonly ValidationRuleAuthoringService _authoring;
    private readonly IValidationRuleStore _store;
    private readonly ValidationRuleEvaluator _evaluator;
    private readonly IEnumerable<IValidationTargetContributor> _contributors;
    private readonly IIdentityContext _identity;
    private readonly IAuditLogger _audit;
    private readonly ILogger<ServerValidationRulesService> _logger;

    /// <summary>Wires the authoring/store/evaluator + the compiled-in contributor set + audit.</summary>
    public ServerValidationRulesService(
        ValidationRuleAuthoringService authoring,
        IValidationRuleStore store,
        ValidationRuleEvaluator evaluator,
        IEnumerable<IValidationTargetContributor> contributors,
        IIdentityContext identity,
        IAuditLogger audit,
        ILogger<ServerValidationRulesService> logger)
    {
        _authoring = authoring;
        _store = store;
        _evaluator = evaluator;
        _contributors = contributors;
        _identity = identity;
        _audit = audit;
        _logger = logger;
    }

    /// <summary>
    /// Best-effort, metadata-ONLY rule-lifecycle audit — NEVER a rule's <c>Condition</c> /
    /// <c>Params</c> values: authored conditions may embed thresholds/constants/tokens and must
    /// not be amplified into persistent audit copies (the same secret-exposure rule as rule
    /// evaluation, which never logs params).
    /// </summary>
    private void Audited(string operation, string ruleCode, string pluginKey, bool succeeded)
    {
        try
        {
            _audit.Log(new AuditEvent
            {
                Action = AuditAction.ConfigurationChange,
                ActorId = _identity.UserId ?? "unknown",
                ActorType = ActorType.User,
                TenantId = _identity.TenantId,
                ResourceType = "validation-rule",
                ResourceId = $"{pluginKey}/{ruleCode}",
                Operation = operation,
                Description = succeeded
                    ? $"Validation rule '{ruleCode}' {operation}d for plugin '{pluginKey}'."
                    : $"Validation rule '{ruleCode}' {operation} was refused for plugin '{pluginKey}'.",
            });
        }
        catch
        {
            // Audit is best-effort: it can never change the rule-lifecycle outcome.
        }
    }

    private string Tenant() => _identity.TenantId ?? throw new InvalidOperationException("Not authenticated.");

    private IValidationTargetContributor ContributorOrThrow(string pluginKey)
        => _contributors.FirstOrDefault(c => string.Equals(c.PluginKey, pluginKey, StringComparison.Ordinal))
           ?? throw new InvalidOperationException($"Plugin '{pluginKey}' contributes no validation targets.");

    /// <summary>The compile-set's declaring plugin keys, ordinal-sorted ⇒ deterministic.</summary>
    public Task<IReadOnlyList<string>> ContributingPluginsAsync(CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<string>>(_contributors.Select(c => c.PluginKey).OrderBy(k => k, StringComparer.Ordinal).ToList());

    /// <summary>A contributor's validatable targets (mapped to the UI-neutral shape).</summary>
    public async Task<IReadOnlyList<UiValidationTarget>> TargetsAsync(string pluginKey, CancellationToken ct = default)
    {
        var targets = await ContributorOrThrow(pluginKey).GetTargetsAsync(Tenant(), ct).ConfigureAwait(false);
        return targets.Select(t => new UiValidationTarget(t.Kind.ToString(), t.Code, t.DisplayName)).ToList();
    }

    /// <summary>A contributor's context schema (name : type), name-ordered ⇒ deterministic.</summary>
    public async Task<IReadOnlyList<UiValidationContextVar>> ContextVariablesAsync(string pluginKey, CancellationToken ct = default)
    {
        var schema = await ContributorOrThrow(pluginKey).GetContextSchemaAsync(Tenant(), ct).ConfigureAwait(false);
        return schema.Variables
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => new UiValidationContextVar(kv.Key, kv.Value.ToString()))
            .ToList();
    }

    /// <summary>The plugin's ACTIVE rules (newest version per code), wire-mapped ⇒ version-aware.</summary>
    public async Task<IReadOnlyList<UiValidationRuleRow>> ListAsync(string pluginKey, CancellationToken ct = default)
    {
        var versions = await _store.GetActiveAsync(Tenant(), pluginKey, ct).ConfigureAwait(false);
        return versions.Select(v => new UiValidationRuleRow(
            v.Rule.Code,
            v.Version,
            v.Rule.Target.Kind.ToString(),
            v.Rule.Target.Code,
            v.Rule.Kind.ToString(),
            v.Rule.Severity.ToString(),
            v.Rule.Condition,
            v.Rule.Params,
            v.Rule.Message,
            v.Rule.Enforcement.Select(e => e.ToString()).ToList())).ToList();
    }

    /// <summary>
    /// Publish a draft: map+validate the wire enums (bad enum/shape fails CLOSED with a
    /// readable record, never a throw), then lint→stage→promote atomically gated (ADR-0014
    /// §3.7/§3.9). The authoring service mints the next monotonic version under an advisory
    /// lock, so concurrent authors cannot collide.
    /// </summary>
    public async Task<UiRulePublishResult> PublishAsync(UiValidationRuleDraft draft, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(draft);
        RequireAdmin();
        var (rule, invalid) = ToRule(draft);
        if (rule is null)
        {
            return new UiRulePublishResult(false, 0, [invalid!]);
        }

        var result = await _authoring.PublishAsync(Tenant(), rule, ct).ConfigureAwait(false);
        Audited("publish", rule.Code, rule.PluginKey, result.Published);
        return Map(result);
    }

    /// <summary>
    /// Server-side dry-run with a HARD <c>limit</c> cap (out-of-the-box theme): clamped to
    /// 1..5000 server-side even if the client asks for more.
    /// </summary>
    public async Task<UiRuleDryRunResult> DryRunAsync(string ruleCode, UiValidationRuleDraft? draft, int limit, CancellationToken ct = default)
    {
        ValidationRule? candidate = null;
        if (draft is not null)
        {
            var (rule, invalid) = ToRule(draft);
            candidate = rule;
            if (candidate is null)
            {
                // An unparsable CANDIDATE must fail CLOSED with its readable reason — never
                // silently fall back to the draft-less by-code path (which would dry-run the
                // OLD rule while the operator believes they previewed the new one).
                return new UiRuleDryRunResult(false, 0, 0, 0, [], [invalid!]);
            }
        }

        var (result, findings) = await _authoring.DryRunAsync(
            Tenant(), ruleCode, candidate, Math.Clamp(limit, 1, 5000), ct).ConfigureAwait(false);
        return result is null
            ? new UiRuleDryRunResult(false, 0, 0, 0, [], findings.Select(f => $"{f.Code}: {f.Detail}").ToList())
            : new UiRuleDryRunResult(true, result.Swept, result.Applicable, result.Violated,
                result.Samples.Select(s => $"{s.EntityId}: {s.Detail ?? "violated"}").ToList(), []);
    }

    /// <summary>Operator promote → Active (lint-gated).</summary>
    public async Task<UiRulePublishResult> PromoteAsync(string pluginKey, string ruleCode, CancellationToken ct = default)
    {
        RequireAdmin();
        var result = await _authoring.PromoteAsync(Tenant(), ruleCode, ct).ConfigureAwait(false);
        Audited("promote", ruleCode, pluginKey, result.Published);
        _logger.LogInformation("Validation rule '{Code}' promote → published={Published}", ruleCode, result.Published);
        return Map(result);
    }

    /// <summary>Operator retire → structurally invisible to the hot path afterwards.</summary>
    public async Task<UiRulePublishResult> RetireAsync(string pluginKey, string ruleCode, CancellationToken ct = default)
    {
        RequireAdmin();
        var result = await _authoring.RetireAsync(Tenant(), ruleCode, ct).ConfigureAwait(false);
        Audited("retire", ruleCode, pluginKey, result.Published);
        _logger.LogInformation("Validation rule '{Code}' retire → published={Published}", ruleCode, result.Published);
        return Map(result);
    }

    /// <summary>
    /// Advisory editor hints for a loaded entity (ADR-0014 §3.6): the ACTIVE
    /// editor-surface violations, mapped from the REST <c>value.violations[]</c> contract
    /// (<see cref="RuleOutcome.Rule"/>'s target/severity + its <c>en</c> message, falling
    /// back to an actionable natural-language default). Advisory-only by construction —
    /// publish-time lint still gates publication.
    /// </summary>
    public async Task<IReadOnlyList<UiValidationHint>> HintsAsync(string pluginKey, Guid entityId, CancellationToken ct = default)
    {
        var tenant = Tenant();
        var contributor = ContributorOrThrow(pluginKey);
        var active = await _store.GetActiveAsync(tenant, pluginKey, ct).ConfigureAwait(false);
        var editorRules = active
            .Select(v => v.Rule)
            .Where(r => r.Enforcement.Count == 0 || r.Enforcement.Contains(ValidationEnforcementPoint.Editor))
            .ToList();
        if (editorRules.Count == 0)
        {
            return [];
        }

        var context = await contributor.BuildContextAsync(tenant, entityId, ct).ConfigureAwait(false);
        return _evaluator.Evaluate(editorRules, context)
            .Where(o => o.Violated)
            .Select(o =>
            {
                var message = o.Rule.Message.GetValueOrDefault("en")
                              ?? (o.Rule.Message.Count > 0 ? o.Rule.Message.Values.First() : null)
                              ?? $"{o.Rule.Kind} rule '{o.Rule.Code}': {o.Detail ?? "violated"}";
                return new UiValidationHint(o.Rule.Target.Code, o.Rule.Severity.ToString(), message);
            })
            .ToList();
    }

    private void RequireAdmin()
    {
        if (!_identity.IsInRole("admin")
            && !_identity.IsInRole("ValraVan-admin"))
        {
            throw new InvalidOperationException("Rule promotion/retire requires the admin role.");
        }
    }

    private static UiRulePublishResult Map(RulePublishResult r)
        => new(r.Published, r.Version, r.Findings.Select(f => $"{f.Code}: {f.Detail}").ToList());

    /// <summary>
    /// UI draft → domain rule, parsing the wire enum names case-insensitively (the Tauri
    /// mirror's exact mapping); a bad enum returns a null rule plus a READABLE reason (the
    /// caller fails closed with it — never a serve-path throw).
    /// </summary>
    private static (ValidationRule? Rule, string? Reason) ToRule(UiValidationRuleDraft d)
    {
        if (!Enum.TryParse<ValidationTargetKind>(d.TargetKind, ignoreCase: true, out var targetKind))
        {
            return (null, "invalid_target_kind: '" + d.TargetKind + "'");
        }

        if (!Enum.TryParse<ValidationRuleKind>(d.Kind, ignoreCase: true, out var kind))
        {
            return (null, "invalid_kind: '" + d.Kind + "'");
        }

        if (!Enum.TryParse<ValidationSeverity>(d.Severity, ignoreCase: true, out var severity))
        {
            return (null, "invalid_severity: '" + d.Severity + "'");
        }

        var points = new List<ValidationEnforcementPoint>();
        foreach (var ep in d.Enforcement)
        {
            if (!Enum.TryParse<ValidationEnforcementPoint>(ep, ignoreCase: true, out var point))
            {
                return (null, "invalid_enforcement: '" + ep + "'");
            }

            points.Add(point);
        }

        return (new ValidationRule(
                d.Code.Trim(), d.PluginKey, new ValidationTargetRef(targetKind, d.TargetCode), kind,
                d.Params, string.IsNullOrWhiteSpace(d.Condition) ? null : d.Condition, severity,
                d.Message, points),
            null);
    }
}
