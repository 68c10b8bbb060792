using ValraVan.Storage.EfCore;
using ValraVan.Application.Abstractions.Inbox;
using Microsoft.EntityFrameworkCore;

namespace ValraVan.Infrastructure.Inbox;

/// <summary>
/// EF Core implementation of <see cref="IVersionRuleStore"/>, backed by the
/// <c>version_rules</c> table: a tenant's overrides of the code-default version rules.
/// </summary>
public sealed class PostgresVersionRuleStore(
    IDbContextFactory<ValraVanDbContext> factory) : IVersionRuleStore
{
    /// <summary>
    /// Returns the tenant's own rows, disabled ones included, ordered by source then content type.
    /// No matching rows gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<VersionRuleOverride>> GetForTenantAsync(string tenantId, CancellationToken ct = default)
    {
        await using var ctx = await factory.CreateDbContextAsync(ct).ConfigureAwait(false);

        var rows = await ctx.VersionRules.AsNoTracking()
            .Where(r => r.TenantId == tenantId)
            .OrderBy(r => r.Source)
            .ThenBy(r => r.ContentType)
            .Select(r => new VersionRuleOverride(r.Id, r.TenantId, r.Source, r.ContentType,
                r.BumpLevel, r.StageTransition!, r.LineSpawn, r.Enabled))
            .ToListAsync(ct)
            .ConfigureAwait(false);

        return rows;
    }
}
