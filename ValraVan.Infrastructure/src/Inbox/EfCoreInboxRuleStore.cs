using ValraVan.Storage.EfCore;
using ValraVan.Application.Abstractions.Inbox;
using Microsoft.EntityFrameworkCore;

namespace ValraVan.Infrastructure.Inbox;

/// <summary>
/// EF-backed <see cref="IInboxRuleStore"/> over <c>InboxRuleEntity</c>.
/// Reads the persisted enabled rules of a tenant, ordered by priority and
/// then by creation time.
/// </summary>
public sealed class EfCoreInboxRuleStore : IInboxRuleStore
{
    private readonly IDbContextFactory<ValraVanDbContext> _dbFactory;

    public EfCoreInboxRuleStore(IDbContextFactory<ValraVanDbContext> dbFactory)
        => _dbFactory = dbFactory;

    /// <inheritdoc />
    public IReadOnlyList<InboxRuleRecord> GetEnabledRules(string tenantId)
    {
        // A fresh short-lived context per call, disposed on return, so no tracked state is shared
        // between calls or threads.
        using var ctx = _dbFactory.CreateDbContext();
        // Order is priority then creation time; rules with equal priority keep the order they were
        // created in.
        return ctx.InboxRules
            .AsNoTracking()
            .Where(r => r.TenantId == tenantId && r.Enabled)
            .OrderBy(r => r.Priority)
            .ThenBy(r => r.CreatedAt)
            .Select(r => new InboxRuleRecord(
                r.Id, r.Name, r.SourcesJson, r.ContentTypesJson,
                r.TitlePattern, r.CorrelationTemplate, r.RuleType, r.Category))
            .ToList();
    }
}
