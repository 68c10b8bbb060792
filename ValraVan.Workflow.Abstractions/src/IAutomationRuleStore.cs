namespace ValraVan.Workflow.Abstractions;

/// <summary>Tenant-partitioned CRUD for <see cref="AutomationRule"/>s. Concrete
/// implementations (SQL, EG) decorate with caching.</summary>
public interface IAutomationRuleStore
{
    /// <summary>Enabled rules of the given kind across the given tenant aliases,
    /// cross-tenant. Used by <c>AutomationMatcher</c> at event ingest (see plan
    /// Section F part 3).</summary>
    Task<IReadOnlyList<AutomationRule>> GetEnabledByKindAsync(
        IReadOnlyList<string> tenantIds, string kind,
        CancellationToken ct = default);

    /// <summary>All rules in a tenant.</summary>
    Task<IReadOnlyList<AutomationRule>> ListAsync(string tenantId,
        CancellationToken ct = default);

    /// <summary>A single rule by id; null when absent.</summary>
    Task<AutomationRule> GetAsync(string tenantId, string id,
        CancellationToken ct = default);

    /// <summary>
    /// Inserts or replaces the rule; the tenant and id come from the rule itself.
    /// </summary>
    Task UpsertAsync(AutomationRule rule, CancellationToken ct = default);
    /// <summary>
    /// Returns false when no rule with that id exists in the tenant.
    /// </summary>
    Task<bool> DeleteAsync(string tenantId, string id,
        CancellationToken ct = default);
}
