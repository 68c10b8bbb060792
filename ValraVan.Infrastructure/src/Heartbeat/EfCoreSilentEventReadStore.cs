using ValraVan.Storage.EfCore;
using ValraVan.Application.Abstractions.Heartbeat;
using Microsoft.EntityFrameworkCore;

namespace ValraVan.Infrastructure.Heartbeat;

/// <summary>
/// EF Core implementation of <see cref="ISilentEventReadStore"/>. Reads the
/// <c>silent_events</c> table and summarises the most frequent groups of silent
/// events recorded since a given time.
/// </summary>
public sealed class EfCoreSilentEventReadStore(
    IDbContextFactory<ValraVanDbContext> dbFactory) : ISilentEventReadStore
{
    /// <summary>
    /// Groups by source and category within the window and takes the top groups by count, with
    /// ties broken by most recent. A top of zero or less yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<SilentEventBucket>> GetSilentSummaryAsync(
        DateTime since, int top, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // Two fetches: the grouped counts, then the latest summary of each group.
        var groups = await db.SilentEvents.AsNoTracking()
            .Where(x => x.ClassifiedAt >= since)
            .GroupBy(x => new { x.Source, x.Category })
            .Select(g => new
            {
                g.Key.Source,
                g.Key.Category,
                Count = g.Count(),
                LastSeen = g.Max(x => x.ClassifiedAt)
            })
            .OrderByDescending(g => g.Count)
            .ThenByDescending(g => g.LastSeen)
            .Take(top)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // The result keeps the query's ranking order. Each group costs one extra query, so top
        // bounds the round trips.
        var buckets = new List<SilentEventBucket>();

        foreach (var entry in groups)
        {
            // The same window filter is reused so the sample summary comes from within the counted
            // range.
            var latestSummary = await db.SilentEvents.AsNoTracking()
                .Where(x => x.ClassifiedAt >= since
                    && x.Source == entry.Source
                    && x.Category == entry.Category)
                .OrderByDescending(x => x.ClassifiedAt)
                .Select(x => x.Summary)
                .FirstOrDefaultAsync(ct)
                .ConfigureAwait(false);

            buckets.Add(new SilentEventBucket(entry.Source, entry.Category, entry.Count, entry.LastSeen, latestSummary));
        }

        return buckets;
    }
}
