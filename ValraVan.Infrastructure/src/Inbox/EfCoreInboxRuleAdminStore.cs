/*
 * Stores a tenant's inbox rules and adjusts the categories of inbox items, using a new EF Core
 * context from the factory for each call, so methods share no context or tracked state. Rule reads
 * use no-tracking queries ordered by priority and then creation time, and ToData maps the rows to
 * InboxRuleData. Writes either load tracked entities, change them and save, or run set-based
 * ExecuteDelete/ExecuteUpdate statements that bypass the change tracker. Every query and write
 * filters by tenant id, so a row with a matching id under another tenant is treated as absent.
 */
using ValraVan.Storage.EfCore;
using ValraVan.Storage.EfCore.Entities;
using ValraVan.Application.Abstractions.Inbox;
using Microsoft.EntityFrameworkCore;

namespace ValraVan.Infrastructure.Inbox;

/// <summary>
/// EF-backed <see cref="IInboxRuleAdminStore"/> over <c>InboxRuleEntity</c>.
/// Tenant-scoped queries; <c>SourcesJson</c> / <c>ContentTypesJson</c> /
/// <c>ApproverTargetsJson</c> / <c>ViewFilterJson</c> are opaque JSON strings.
/// Updates stamp UpdatedAt.
/// </summary>
public sealed class EfCoreInboxRuleAdminStore : IInboxRuleAdminStore
{
    private readonly IDbContextFactory<ValraVanDbContext> _dbFactory;

    public EfCoreInboxRuleAdminStore(IDbContextFactory<ValraVanDbContext> dbFactory)
        => _dbFactory = dbFactory;

    /// <inheritdoc />
    public async Task<IReadOnlyList<InboxRuleData>> ListByTenantAsync(string tenantId, CancellationToken ct = default)
    {
        // Returns disabled rules and every rule type. When two rules share a Priority, CreatedAt
        // breaks the tie, so two rules of priority 1 come out oldest first.
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var rows = await db.InboxRules.AsNoTracking()
            .Where(r => r.TenantId == tenantId)
            .OrderBy(r => r.Priority).ThenBy(r => r.CreatedAt)
            .ToListAsync(ct).ConfigureAwait(false);
        return rows.Select(ToData).ToList();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<InboxRuleData>> ListEnabledApprovalGatesAsync(string tenantId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // RuleType is stored as text, so this filter matches only rows that hold the exact name
        // nameof produces for ApprovalGate.
        var rows = await db.InboxRules.AsNoTracking()
            .Where(r => r.TenantId == tenantId
                && r.RuleType == nameof(InboxRuleType.ApprovalGate)
                && r.Enabled)
            .OrderBy(r => r.Priority).ThenBy(r => r.CreatedAt)
            .ToListAsync(ct).ConfigureAwait(false);
        return rows.Select(ToData).ToList();
    }

    /// <inheritdoc />
    public async Task<Guid> CreateAsync(InboxRuleData rule, CancellationToken ct = default)
    {
        // The caller's CreatedAt and UpdatedAt are stored as given, unlike UpdateAsync, which
        // stamps its own time. rule.Id is not copied, so the entity's own key is used.
        var entity = new InboxRuleEntity
        {
            TenantId = rule.TenantId,
            Name = rule.Name,
            SourcesJson = rule.SourcesJson,
            ContentTypesJson = rule.ContentTypesJson,
            TitlePattern = rule.TitlePattern,
            CorrelationTemplate = rule.CorrelationTemplate,
            Priority = rule.Priority,
            Enabled = rule.Enabled,
            CreatedAt = rule.CreatedAt,
            UpdatedAt = rule.UpdatedAt,
            RuleType = rule.RuleType,
            Category = rule.Category,
            ApproverTargetsJson = rule.ApproverTargetsJson,
            ViewFilterJson = rule.ViewFilterJson,
        };
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        db.InboxRules.Add(entity);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        // The key is set by the time SaveChanges returns, so the new id can be read from the
        // entity.
        return entity.Id;
    }

    /// <inheritdoc />
    public async Task<bool> UpdateAsync(InboxRuleData rule, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // The entity is loaded with tracking, so SaveChanges detects the property assignments
        // below. The tenant condition means another tenant's rule is never found.
        var entity = await db.InboxRules.FirstOrDefaultAsync(
            r => r.Id == rule.Id && r.TenantId == rule.TenantId, ct).ConfigureAwait(false);
        // A missing rule or another tenant's rule gives false rather than an exception.
        if (entity is null) return false;
        entity.Name = rule.Name;
        entity.SourcesJson = rule.SourcesJson;
        entity.ContentTypesJson = rule.ContentTypesJson;
        entity.TitlePattern = rule.TitlePattern;
        entity.CorrelationTemplate = rule.CorrelationTemplate;
        entity.RuleType = rule.RuleType;
        entity.Category = rule.Category;
        entity.ApproverTargetsJson = rule.ApproverTargetsJson;
        entity.ViewFilterJson = rule.ViewFilterJson;
        entity.Priority = rule.Priority;
        entity.Enabled = rule.Enabled;
        // UpdatedAt comes from the UTC clock and rule.UpdatedAt is ignored. TenantId and CreatedAt
        // are never changed here.
        entity.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return true;
    }

    /// <inheritdoc />
    public async Task<bool> DeleteAsync(Guid id, string tenantId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Runs a single DELETE in the database without loading the entity. The result is the
        // affected row count, so zero means no matching rule.
        var n = await db.InboxRules
            .Where(r => r.Id == id && r.TenantId == tenantId)
            .ExecuteDeleteAsync(ct).ConfigureAwait(false);
        return n > 0;
    }

    /// <inheritdoc />
    public async Task<int> RecomputeUncategorizedHeadsAsync(string tenantId,
        Func<InboxItemCategoryRow, string?> computeCategory, CancellationToken ct = default)
    {
        // Only thread heads (no ParentItemId) with a null or empty category are loaded, tracked,
        // since they are modified below.
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var heads = await db.InboxItems
            .Where(i => i.TenantId == tenantId
                && i.ParentItemId == null
                && (i.Category == null || i.Category == ""))
            .ToListAsync(ct).ConfigureAwait(false);

        var updated = 0;
        // All heads updated in one run share this timestamp.
        var now = DateTime.UtcNow;
        foreach (var h in heads)
        {
            var row = new InboxItemCategoryRow(
                h.Id, h.Title, h.Summary, h.Source, h.ContentType, h.Category, h.CorrelationId);
            // If the callback returns null or empty, the head stays unchanged and is not counted.
            // For example, with five heads and three non-empty results, three are updated and 3 is
            // returned.
            var Category = computeCategory(row);
            if (!string.IsNullOrEmpty(Category))
            {
                h.Category = Category;
                h.UpdatedAt = now;
                updated++;
            }
        }
        // Skips the database round trip when no head received a category.
        if (updated > 0)
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return updated;
    }

    /// <inheritdoc />
    public async Task<int> ClearCategoryAsync(string tenantId, string category, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // This bulk UPDATE clears every item whose category matches exactly, thread heads and
        // child items alike, and returns the number of affected rows.
        var n = await db.InboxItems
            .Where(i => i.TenantId == tenantId && i.Category == category)
            .ExecuteUpdateAsync(s => s
                .SetProperty(i => i.Category, (string?)null)
                .SetProperty(i => i.UpdatedAt, DateTime.UtcNow), ct)
            .ConfigureAwait(false);
        return n;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<(string Category, int Count)>> CategoriesInUseAsync(
        string tenantId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Counts every item, children included, whose category is set. The query sets no order
        // among categories with equal counts.
        var rows = await db.InboxItems.AsNoTracking()
            .Where(i => i.TenantId == tenantId && i.Category != null && i.Category != "")
            .GroupBy(i => i.Category!)
            .Select(g => new { Category = g.Key, Count = g.Count() })
            .OrderByDescending(r => r.Count)
            .ToListAsync(ct).ConfigureAwait(false);
        return rows.Select(r => (r.Category, r.Count)).ToList();
    }

    /// <summary>
    /// The mapping is positional, so this argument order must follow the InboxRuleData constructor.
    /// Swapping two string arguments would still compile.
    /// </summary>
    private static InboxRuleData ToData(InboxRuleEntity e) => new(
        e.Id, e.TenantId, e.Name, e.SourcesJson, e.ContentTypesJson,
        e.TitlePattern, e.CorrelationTemplate, e.RuleType, e.Category,
        e.ApproverTargetsJson, e.ViewFilterJson,
        e.Priority, e.Enabled, e.CreatedAt, e.UpdatedAt);
}
