using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValraVan.Plugin.Abstractions.Validation;

namespace ValraVan.Validation.Application;

/// <summary>
/// Use-case orchestration for authoring validation rules — publish (lint then store), binding-drift
/// check, dry-run, promote, retire. <b>No ASP.NET here</b>.
/// </summary>
public sealed class ValidationRuleAuthoringService
{
    /// <summary>
    /// Rule versions are only ever appended through this store; no path here edits or deletes an
    /// existing version.
    /// </summary>
    private readonly IValidationRuleStore _store;
    private readonly ValidationRuleEvaluator _evaluator;
    private readonly IEnumerable<IValidationTargetContributor> _contributors;

    public ValidationRuleAuthoringService(IValidationRuleStore store, ValidationRuleEvaluator evaluator,
        IEnumerable<IValidationTargetContributor> contributors)
    {
        _store = store;
        _evaluator = evaluator;
        _contributors = contributors;
    }

    /// <summary>
    /// Plugin keys match ordinally and case-sensitively, and the first registered contributor with
    /// that key wins.
    /// </summary>
    private IValidationTargetContributor? Contributor(string pluginKey) =>
        _contributors.FirstOrDefault(c => string.Equals(c.PluginKey, pluginKey, StringComparison.Ordinal));

    /// <summary>Lint against the owning plugin's live contract, then append a new immutable version. A
    /// rule that no longer lints (e.g. after a plugin removes a field) is refused — never stored broken.</summary>
    public async Task<RulePublishResult> PublishAsync(string tenantId, ValidationRule rule, CancellationToken ct = default)
    {
        // Tenant and rule are checked before the contributor lookup, so a blank tenant throws
        // rather than returning a finding.
        ArgumentException.ThrowIfNullOrWhiteSpace(tenantId);
        ArgumentNullException.ThrowIfNull(rule);

        var contributor = Contributor(rule.PluginKey);
        if (contributor is null)
            return new RulePublishResult(false, 0,
                [new RuleLintFinding("no_contributor", $"Plugin '{rule.PluginKey}' contributes no validation targets — rules cannot bind it.")]);

        // Targets and schema are fetched fresh on every publish, so linting sees the plugin's
        // current contract rather than the one the rule was written against.
        var targets = await contributor.GetTargetsAsync(tenantId, ct).ConfigureAwait(false);
        var schema = await contributor.GetContextSchemaAsync(tenantId, ct).ConfigureAwait(false);
        var findings = ValidationRuleLinter.Validate(rule, schema, targets);
        if (findings.Count > 0) return new RulePublishResult(false, 0, findings);

        // A failed lint returns version 0; only this append yields a real version number.
        var version = await _store.AppendVersionAsync(tenantId, rule, retired: false, ct).ConfigureAwait(false);
        return new RulePublishResult(true, version, []);
    }

    /// <summary>Promote: the same identity, <b>block</b> severity (the explicit, two-step gate).</summary>
    public async Task<RulePublishResult> PromoteAsync(string tenantId, string ruleCode, CancellationToken ct = default)
    {
        // Only the newest version counts: if it is retired, the code reports not_found even when
        // older versions were active.
        var latest = await LatestActiveAsync(tenantId, ruleCode, ct).ConfigureAwait(false);
        if (latest is null)
            return new RulePublishResult(false, 0, [new RuleLintFinding("not_found", $"No active rule '{ruleCode}'.")]);
        if (latest.Rule.Severity == ValidationSeverity.Block)
            return new RulePublishResult(false, latest.Version, [new RuleLintFinding("already_block", $"Rule '{ruleCode}' is already block-severity.")]);

        // Promotion goes back through PublishAsync, so a rule whose bound field has since vanished
        // is refused instead of becoming blocking.
        return await PublishAsync(tenantId, latest.Rule with { Severity = ValidationSeverity.Block }, ct).ConfigureAwait(false);
    }

    public async Task<RulePublishResult> RetireAsync(string tenantId, string ruleCode, CancellationToken ct = default)
    {
        var latest = await LatestActiveAsync(tenantId, ruleCode, ct).ConfigureAwait(false);
        if (latest is null)
            return new RulePublishResult(false, 0, [new RuleLintFinding("not_found", $"No active rule '{ruleCode}'.")]);
        // Retiring appends a copy of the latest rule flagged retired; earlier versions stay in
        // history untouched.
        var version = await _store.AppendVersionAsync(tenantId, latest.Rule, retired: true, ct).ConfigureAwait(false);
        return new RulePublishResult(true, version, []);
    }

    /// <summary>Run a draft (or a saved rule) over up to <paramref name="limit"/> entities, reporting the
    /// violation preview <b>without</b> writing findings or gating anything (CDR-VA-002 v2 §6). Lint
    /// errors (binding drift) short-circuit into the returned findings list.</summary>
    public async Task<(DryRunResult? Result, IReadOnlyList<RuleLintFinding> Findings)> DryRunAsync(
        string tenantId, string ruleCode, ValidationRule? draft, int limit = 500, CancellationToken ct = default)
    {
        ValidationRule? rule = draft;
        // A supplied draft takes precedence, and ruleCode is ignored whenever a draft is passed.
        if (rule is null && !string.IsNullOrWhiteSpace(ruleCode))
        {
            var latest = await LatestActiveAsync(tenantId, ruleCode, ct).ConfigureAwait(false);
            rule = latest?.Rule;
        }
        if (rule is null)
            return (null, [new RuleLintFinding("not_found", "Pass a draft rule or the code of a published one.")]);

        var contributor = Contributor(rule.PluginKey);
        if (contributor is null)
            return (null, [new RuleLintFinding("no_contributor", $"Plugin '{rule.PluginKey}' contributes no validation targets.")]);

        // Dry-run lints too: a draft bound to a renamed/removed target must block before it evaluates.
        var targets = await contributor.GetTargetsAsync(tenantId, ct).ConfigureAwait(false);
        var schema = await contributor.GetContextSchemaAsync(tenantId, ct).ConfigureAwait(false);
        var findings = ValidationRuleLinter.Validate(rule, schema, targets);
        if (findings.Count > 0) return (null, findings);

        // The contributor decides how many ids come back within limit; totals are based on
        // ids.Count rather than on limit.
        var ids = await contributor.EnumerateEntityIdsAsync(tenantId, limit, ct).ConfigureAwait(false);
        int applicable = 0, violated = 0;
        var samples = new List<DryRunViolation>();
        foreach (var id in ids)
        {
            // Cancellation is checked per entity, so a long dry run stops between context builds.
            ct.ThrowIfCancellationRequested();
            var context = await contributor.BuildContextAsync(tenantId, id, ct).ConfigureAwait(false);
            // Each entity is evaluated alone, and the outcome is never stored or used to gate
            // anything.
            var outcome = _evaluator.Evaluate([rule], context)[0];
            if (outcome.Applies) applicable++;
            if (outcome.Violated)
            {
                violated++;
                // At most 25 sample violations are kept, while the violated count still covers
                // every entity.
                if (samples.Count < 25) samples.Add(new DryRunViolation(id, outcome.Detail));
            }
        }

        return (new DryRunResult(rule.Code, ids.Count, applicable, violated, samples), []);
    }

    private async Task<ValidationRuleVersion?> LatestActiveAsync(string tenantId, string ruleCode, CancellationToken ct)
    {
        var history = await _store.GetHistoryAsync(tenantId, ruleCode, ct).ConfigureAwait(false);
        // History is read newest first, so index 0 is the latest version; an empty history means
        // not_found.
        var latest = history.Count > 0 ? history[0] : null;
        return latest is null || latest.Retired ? null : latest;
    }

    /// <summary>
    /// Keyed weakly on the caller's options instance, so a derived options object lasts only as
    /// long as its base.
    /// </summary>
    private static readonly ConditionalWeakTable<JsonSerializerOptions, JsonSerializerOptions> s_draftOptions = new();

    /// <summary>
    /// Parses a rule-builder <c>ruleJson</c> body into a <see cref="ValidationRule"/>. Shared by the web
    /// endpoints and the Designer wizard command (CDR-VA-002 v2 §7) so the JSON contract cannot drift
    /// between surfaces. Enums bind as camelCase strings (Authoring Studio convention).
    /// </summary>
    public static (ValidationRule? Rule, string? Error) ParseDraft(string ruleJson, JsonSerializerOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // The camelCase-enum overlay is cached per base instance — reading ValidationRule is a hot path
        // (every publish/lint/dry-run and the designer wizard); re-cloning options per call registered a
        // fresh converter instance each time. The base options object is stable for the process lifetime;
        // the weak table pins no caller and leaks nothing.
        var de = s_draftOptions.GetValue(options, o => new JsonSerializerOptions(o)
        {
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
        });
        try
        {
            var rule = JsonSerializer.Deserialize<ValidationRule>(ruleJson, de);
            // JSON "null" deserializes to a null rule and is reported as an error rather than
            // thrown.
            return rule is null ? (null, "ruleJson did not parse to a rule.") : (rule, null);
        }
        catch (Exception e)
        {
            // Any deserialization failure, including null ruleJson, becomes an error message
            // instead of an exception.
            return (null, $"Invalid rule: {e.Message}");
        }
    }
}
