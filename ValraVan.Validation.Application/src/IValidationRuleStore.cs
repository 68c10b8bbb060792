using ValraVan.Plugin.Abstractions.Validation;

namespace ValraVan.Validation.Application;

/// <summary>
/// The TENANT governance surface for validation rules: the immutable version ledger
/// (<c>raw.validation_rule_versions</c>, seeded from the install-time rule bundle) plus the tenant's signed override
/// rules, with every governance motion auditable as its own version row. Read methods return THE RESOLVED RULE SET
/// (see <see cref="ValidationRuleResolver"/> — supersession is explicit and whitelisted, never code equality). Writes
/// enforce the §3.2.1.4 discipline the override service relies on: a retired rule's (tenant,code) is permanently
/// burned — never rebound to a different rule.
/// </summary>
public interface IValidationRuleStore
{
    /// <summary>The resolved rule set for (tenant, plugin) — the overlay the bundle walk evaluates against.</summary>
    Task<IReadOnlyList<ValidationRuleVersion>> GetActiveAsync(
        string tenantId, string pluginKey, CancellationToken ct = default);

    /// <summary>Governance history for one (tenant, code) — bundle seed + every signed tenant motion, effective order.</summary>
    Task<IReadOnlyList<ValidationRuleVersion>> GetHistoryAsync(
        string tenantId, string ruleCode, CancellationToken ct = default);

    /// <summary>Appends one governance motion as a new version row; returns the version number assigned. REQUIRES a
    /// signed rule (the override service signs before calling) — the anchor's signature would cover a payload the
    /// verifier cannot reconstruct.</summary>
    Task<int> AppendVersionAsync(
        string tenantId, ValidationRule rule, bool retired = false, CancellationToken ct = default);
}
