using System.Text.Json;

namespace ValraVan.UI.Abstractions.Services;

/// <summary>A validatable target a contributing plugin offers (kind, code and display name).</summary>
public record UiValidationTarget(
    string Kind,
    string Code,
    string DisplayName);

/// <summary>One selectable context variable: its name and value type.</summary>
public record UiValidationContextVar(
    string Name,
    string Type);

/// <summary>View-model for one active validation rule (newest version per code) of a plugin.</summary>
public record UiValidationRuleRow(
    string Code,
    int Version,
    string TargetKind,
    string TargetCode,
    string Kind,
    string Severity,
    string? Condition,
    IReadOnlyDictionary<string, string> Params,
    IReadOnlyDictionary<string, string> Message,
    IReadOnlyList<string> Enforcement);

/// <summary>
/// Verdict is per checked record; Message explains warn or reject outcomes and may be null on pass.
/// </summary>
public record UiRuleDryRunRow(Guid EntityId, string Label, string Verdict, string? Message);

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

    /// <summary>Draft what-if: runs the supplied draft, or the published rule by code, against recent
    /// records without storing anything.</summary>
    Task<UiRuleDryRunResult> DryRunAsync(
        string ruleCode = "",
        UiValidationRuleDraft? draft = null,
        int limit = 500,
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
