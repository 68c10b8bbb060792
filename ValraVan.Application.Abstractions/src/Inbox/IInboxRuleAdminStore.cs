namespace ValraVan.Application.Abstractions.Inbox;

/// <summary>
/// Admin CRUD + recompute-on-change surface for inbox_rules (design §9.2) — separate from
/// the synchronous Producer read seam IInboxRuleStore.
/// </summary>
public interface IInboxRuleAdminStore
{
    /// <summary>Fetch-then-evaluate seam for design §9.5's INBOX LOCK gate — every rule (enabled or not) for a tenant, for evaluation-time loading and GET /v1/inbox-rules.</summary>
    Task<IReadOnlyList<InboxRuleData>> ListByTenantAsync(string tenantId, CancellationToken ct = default);
    /// <summary>Enabled approval-kind rules only — the evaluation-time fetch: a disabled locking rule must never gate anything.</summary>
    Task<IReadOnlyList<InboxRuleData>> ListEnabledApprovalGatesAsync(string tenantId, CancellationToken ct = default);
    /// <summary>
    /// Creating a rule returns the new rule's id.
    /// </summary>
    Task<Guid> CreateAsync(InboxRuleData rule, CancellationToken ct = default);
    /// <summary>
    /// Returns false when no rule matched, presumably meaning nothing was updated.
    /// </summary>
    Task<bool> UpdateAsync(InboxRuleData rule, CancellationToken ct = default);
    /// <summary>
    /// Deletion is keyed by id together with tenantId, so a rule from another tenant is never
    /// removed.
    /// </summary>
    Task<bool> DeleteAsync(Guid id, string tenantId, CancellationToken ct = default);

    /// <summary>Enumerate uncategorized heads + recompute all in one call (RecomputeUncategorized=true on ANY worth/category_tone change, design §9.2) — the store owns all DB access, the classification function is injected by the caller.</summary>
    Task<int> RecomputeUncategorizedHeadsAsync(string tenantId, Func<InboxItemCategoryRow, string> computeCategory, CancellationToken ct = default);
    /// <summary>Null-out stored categories for a given category, for rule deletion.</summary>
    Task<int> ClearCategoryAsync(string tenantId, string category, CancellationToken ct = default);
    /// <summary>
    /// Lists each stored category still in use together with its count of items.
    /// </summary>
    Task<IReadOnlyList<(string Category, int Count)>> CategoriesInUseAsync(string tenantId, CancellationToken ct = default);
}
