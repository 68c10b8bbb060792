using ValraVan.Storage.EfCore;
using ValraVan.Application.Abstractions.Inbox;
using Microsoft.EntityFrameworkCore;

namespace ValraVan.Infrastructure.Inbox;

/// <summary>
/// EF Core / Postgres implementation of <see cref="IVersionRuleStore"/>, backed by the
/// <c>tenant_version_rule</c> table.
///
/// <para><b>Cross-tenant, up to a point.</b> Version rules are administrator
/// configuration: platform-wide rows apply to every tenant, and tenant-owned rows
/// override them. This store therefore reads rows of two tenant ids — <c>platform</c>
/// and the calling tenant.</para>
/// </summary>
public sealed class PostgresVersionRuleStore(
    IDbContextFactory<ValraVanDbContext> factory) : IVersionRuleStore
{
    /// <summary>
    /// Returns platform rows and the tenant's own rows together, current rows only, ordered by
    /// scope, then tenant id, then superseded rule. Which row wins is left to the caller. An
    /// unknown tenant still gets the platform rows, and no matching rows gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<VersionRuleOverride>> GetForTenantAsync(string tenantId, CancellationToken ct = default)
    {
        await using var ctx = await factory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // A null tenant value becomes an empty string, so consumers never see null there. The
        // platform value is passed through as stored.
        var rows = await ctx.Set<ValraVan.Framework.Persistence.TenantVersionRule>().AsNoTracking()
            .Where(r => r.TenantId == tenantId || r.TenantId == VersionRuleOverride.PlatformTenantId)

            // Replaced rows are kept; only the current row of each rule is read.
            .Where(r => r.ReplacedBy == null)
            // Resolution order, so the result reads top-down in precedence order.
            .OrderBy(r => r.RuleScope)
            .ThenBy(r => r.TenantId)
            .ThenBy(r => r.SupersedesRuleId)
            .Select(r => new VersionRuleOverride(r.TenantId, r.RuleScope, r.TenantValue ?? string.Empty,
                r.MatchMode, r.PlatformValue, r.QualityClass,
                r.IncludePrereleasePlatform, r.IncludePrereleaseProject))
            .ToListAsync(ct)
            .ConfigureAwait(false);

        return rows;
    }
}
