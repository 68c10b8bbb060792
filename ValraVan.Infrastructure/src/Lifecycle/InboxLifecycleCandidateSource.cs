using ValraVan.Entities.Abstractions;
using ValraVan.Lifecycle.Abstractions;
using ValraVan.Storage.EfCore;
using Microsoft.EntityFrameworkCore;

namespace ValraVan.Infrastructure.Lifecycle;

/// <summary>
/// The entity query layer behind collective lifecycle operations over the inbox-backed schemes:
/// a scheme's candidates are the tenant's <c>inbox_lifecycle_status</c> rows of the scheme's
/// adapter, each with its status (the mirror <see cref="InboxLifecycleStatusAdapter"/> governs).
/// </summary>
public sealed class InboxLifecycleCandidateSource(IDbContextFactory<ValraVanDbContext> dbFactory) : ILifecycleCandidateSource
{
    public async Task<IReadOnlyList<ElectionCandidate>> GetCandidatesAsync(
        LifecycleScheme scheme, string tenantId, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var rows = await db.InboxLifecycleStatuses.AsNoTracking()
            .Where(x => x.TenantId == tenantId && x.AdapterKey == scheme.AdapterKey)
            .OrderBy(x => x.EntityId)
            .ToListAsync(ct);
        // The entity type is the scheme id, as the inbox lifecycle bridges address these entities.
        return rows
            .Select(x => new ElectionCandidate(new EntityRef(x.AdapterKey, scheme.SchemeId, x.EntityId, x.TenantId), x.StatusId))
            .ToList();
    }
}
