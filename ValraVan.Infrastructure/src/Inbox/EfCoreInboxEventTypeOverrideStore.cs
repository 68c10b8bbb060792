/*
 * Reads and writes per-tenant overrides that map an inbox content type to a behavior string, and
 * reports which content types the tenant's inbox rows actually carry. Each method creates its own
 * short-lived context from the injected factory and disposes it before returning, so the class
 * holds no state besides the factory and calls need no set order. Reads skip change tracking and
 * project straight into records, while writes either go through change tracking or issue a direct
 * delete.
 */
using ValraVan.Application.Abstractions.Inbox;
using Microsoft.EntityFrameworkCore;
using ValraVan.Storage.EfCore;
using ValraVan.Storage.EfCore.Entities;

namespace ValraVan.Infrastructure.Inbox;

/// <summary>
/// EF Core implementation of <see cref="IInboxEventTypeOverrideStore"/>.
/// </summary>
public sealed class EfCoreInboxEventTypeOverrideStore : IInboxEventTypeOverrideStore
{
    private readonly IDbContextFactory<ValraVanDbContext> _dbFactory;

    public EfCoreInboxEventTypeOverrideStore(IDbContextFactory<ValraVanDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Blocking twin of ListOverridesAsync with the same tenant filter and projection; a tenant
    /// with no overrides gets an empty list.
    /// </summary>
    public IReadOnlyList<InboxEventTypeOverrideRecord> GetOverrides(string tenantId)
    {
        using var ctx = _dbFactory.CreateDbContext();
        return ctx.InboxEventTypeOverrides
            .AsNoTracking()
            .Where(o => o.TenantId == tenantId)
            .Select(o => new InboxEventTypeOverrideRecord(o.ContentType, o.Behavior))
            .ToList();
    }

    public async Task<IReadOnlyList<InboxEventTypeOverrideRecord>> ListOverridesAsync(
        string tenantId, CancellationToken ct = default)
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        return await ctx.InboxEventTypeOverrides
            .AsNoTracking()
            .Where(o => o.TenantId == tenantId)
            .Select(o => new InboxEventTypeOverrideRecord(o.ContentType, o.Behavior))
            .ToListAsync(ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<EventContentTypeCount>> GetObservedEventContentTypesAsync(
        string tenantId, CancellationToken ct = default)
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Distinct content types observed in the tenant's inbox rows, with counts.
        var groups = await ctx.InboxItems
            .AsNoTracking()
            .Where(p => p.TenantId == tenantId)
            .GroupBy(p => p.ContentType)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key)
            .Select(g => new EventContentTypeCount(g.Key, g.Count()))
            .ToListAsync(ct).ConfigureAwait(false);
        // Sorted by count descending, then content type, so types with equal counts come back in
        // a stable order between calls. An empty list means no rows exist for this tenant.
        return groups;
    }

    public async Task SetOverrideAsync(
        string tenantId, string contentType, string behavior, CancellationToken ct = default)
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // This query is tracked on purpose, so assigning Behavior on the returned entity is
        // detected and written by SaveChangesAsync.
        var existing = await ctx.InboxEventTypeOverrides
                             .FirstOrDefaultAsync(o => o.TenantId == tenantId && o.ContentType == contentType, ct)
                             .ConfigureAwait(false);
        // Upsert keyed on tenant plus content type: an existing row only has its behavior
        // replaced, otherwise a new row is inserted.
        if (existing is not null)
        {
            existing.Behavior = behavior;
        }
        else
        {
            ctx.InboxEventTypeOverrides.Add(new EventTypeOverrideEntity
            {
                TenantId = tenantId,
                ContentType = contentType,
                Behavior = behavior
            });
        }
        await ctx.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public async Task ClearOverrideAsync(
        string tenantId, string contentType, CancellationToken ct = default)
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // ExecuteDeleteAsync sends one delete statement without loading entities or calling
        // SaveChangesAsync; when no row matches, nothing is deleted and no error is raised.
        await ctx.InboxEventTypeOverrides
            .Where(o => o.TenantId == tenantId && o.ContentType == contentType)
            .ExecuteDeleteAsync(ct).ConfigureAwait(false);
    }
}
