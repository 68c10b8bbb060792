using System.Text.Json;

namespace ValraVan.UI.Abstractions.Services;

/// <summary>A contributing plugin that has a domain configured.</summary>
public record UiValidationTarget(
    string PluginKey,
    string DisplayName,
    string DomainDbName,
    string DomainEntityName);

/// <summary>One selectable context value at a dotted path.</summary>
public record UiValidationContextVar(
    string Path,
    string RootKey,
    string TenantEditable);

/// <summary>View-model for one configured validation rule for a plugin.</summary>
public record UiValidationRuleRow(
    string EntityType,
    string RuleCode,
    string Stage,
    string Severity,
    int ProfileMinimum,
    int Version,
    bool IsActive,
    string Source,
    string RuleJson);

/// <summary>Outcome of a rule mutation.</summary>
public record UiRulePublishResult(bool Success, string? Error = null, Guid? RuleId = null);

/// <summary>An ephemeral validation finding for a record (never stored or sent outward).</summary>
public record UiValidationHint(
    string RuleCode,
    string Severity,
    int ProfileMinimum,
    string Message,
    string? NextNavigation);

/// <summary>
/// Verdict is per checked record; Message explains warn or reject outcomes and may be null on pass.
/// </summary>
public record UiRuleDryRunRow(Guid EntityId, string Label, string Verdict, string? Message);

/// <summary>
/// Checked should equal Passed + Warned + Rejected + Incomplete, e.g. 10 = 6 + 2 + 1 + 1; Error set
/// means the run failed before producing rows.
/// </summary>
public record UiRuleDryRunResult(
    int Checked,
    int Passed,
    int Warned,
    int Rejected,
    int Incomplete,
    IReadOnlyList<UiRuleDryRunRow> Rows,
    string? Error = null);

/// <summary>
/// Authoring + read service for read-time validation rules over the active tenant's contributing plugin
/// domains. Tenant comes from the shell's UiScopeResolver inside the implementation; callers pass plugin keys only.
/// </summary>
public interface IUiValidationRulesService
{
    /// <summary>Contributing plugins that have a domain configured (the selectable rule targets).</summary>
    Task<IReadOnlyList<string>> ContributingPluginsAsync(CancellationToken ct = default);

    /// <summary>Validation targets for a plugin.</summary>
    Task<IReadOnlyList<UiValidationTarget>> TargetsAsync(string pluginKey, CancellationToken ct = default);

    /// <summary>Selectable context variables (dotted path, root area, tenant-editable) for a plugin.</summary>
    Task<IReadOnlyList<UiValidationContextVar>> ContextVariablesAsync(string pluginKey, CancellationToken ct = default);

    /// <summary>All configured validation rules for one plugin (catalogued and bespoke).</summary>
    Task<IReadOnlyList<UiValidationRuleRow>> ListAsync(string pluginKey, CancellationToken ct = default);

    /// <summary>Authors/edits a bespoke rule and publishes the new version.</summary>
    Task<UiRulePublishResult> PublishAsync(UiValidationRuleDraft draft, CancellationToken ct = default);

    /// <summary>Draft what-if: runs the supplied rule against recent records without storing anything.</summary>
    Task<UiRuleDryRunResult> DryRunAsync(
        string ruleCode,
        UiValidationRuleDraft draft,
        int limit,
        CancellationToken ct = default);

    /// <summary>Promotes a bespoke rule.</summary>
    Task<UiRulePublishResult> PromoteAsync(string pluginKey, string ruleCode, CancellationToken ct = default);

    /// <summary>Retires a bespoke rule (stops enforcement).</summary>
    Task<UiRulePublishResult> RetireAsync(string pluginKey, string ruleCode, CancellationToken ct = default);

    /// <summary>
    /// Evaluates the tenant's promoted rules for a record's entity and returns ephemeral findings for the detail view.
    /// </summary>
    Task<IReadOnlyList<UiValidationHint>> HintsAsync(string pluginKey, Guid entityId, CancellationToken ct = default);
}
