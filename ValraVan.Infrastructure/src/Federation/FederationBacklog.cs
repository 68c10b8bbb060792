using ValraVan.Storage.EfCore;
using Microsoft.EntityFrameworkCore;

namespace ValraVan.Infrastructure.Federation;

/// <summary>
/// Counts a peer's federation items still waiting in a tenant's inbox: those filed under
/// <see cref="CategoryFor"/> that are neither completed nor rejected.
/// </summary>
public sealed class FederationBacklog(ValraVanDbContext db) : IFederationBacklog
{
    /// <summary>The inbox category every item landed from one peer is filed under.</summary>
    public static string CategoryFor(string fromFingerprint) => "federation/" + fromFingerprint;

    /// <inheritdoc />
    public Task<int> CountWaitingAsync(string tenantId, string fromFingerprint, CancellationToken ct = default)
    {
        var category = CategoryFor(fromFingerprint);
        return db.InboxItems.AsNoTracking()
            .CountAsync(e => e.TenantId == tenantId && e.Category == category
                             && e.Status != "completed" && e.Status != "rejected", ct);
    }
}
