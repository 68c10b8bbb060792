using Microsoft.EntityFrameworkCore;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Storage.EfCore.Entities;

namespace ValraVan.Infrastructure.Inbox;

/// <summary>
/// Inbox headline counts over an already scope-gated set of rows.
/// </summary>
internal static class InboxStatsQueryExtensions
{
    /// <summary>
    /// One grouped query: active = not completed/rejected; critical = active with priority
    /// "critical"; pending and pending-approval by status.
    /// </summary>
    public static async Task<InboxStats> GetStatsAsync(this IQueryable<InboxItemEntity> rows, CancellationToken ct)
    {
        var s = await rows
            .Where(e => e.Status != "completed" && e.Status != "rejected")
            .GroupBy(_ => 1)
            .Select(g => new
            {
                Total = g.Count(),
                Pending = g.Count(e => e.Status == "pending"),
                Critical = g.Count(e => e.Priority == "critical"),
                PendingApproval = g.Count(e => e.Status == "pending_approval"),
            })
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);
        return s is null
            ? new InboxStats()
            : new InboxStats { TotalActive = s.Total, Pending = s.Pending, Critical = s.Critical, PendingApproval = s.PendingApproval };
    }
}
