using ValraVan.Storage.EfCore;
using ValraVan.Application.Abstractions.Heartbeat;
using Microsoft.EntityFrameworkCore;

namespace ValraVan.Infrastructure.Heartbeat;

/// <summary>
/// EF Core implementation of <see cref="ISilentEventReadStore"/>. Reads the
/// <c>silent_event</c> table and summarises the most frequent groups of silent
/// events recorded since a given time.
/// </summary>
public sealed class EfCoreSilentEventReadStore(
    IDbContextFactory<ValraVanDbContext> dbFactory) : ISilentEventReadStore
{
    /// <summary>
    /// Groups by code and source path within the window and takes the top groups by count, with
    /// ties broken by most recent. A top of zero or less yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<SilentEventBucket>> GetSilentSummaryAsync(
        DateTime since, int top, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // Two fetches: the grouped counts, then the latest reason of each group.
        var groups = await db.Set<ValraVan.Framework.Persistence.SilentEvent>().AsNoTracking()
            .Where(x => x.RecordedAtUtc >= since)
            .GroupBy(x => new { x.Code, x.SourceEntityPath })
            .Select(g => new
            {
                g.Key.Code,
                g.Key.SourceEntityPath,
                Count = g.Count(),
                LastSeen = g.Max(x => x.RecordedAtUtc)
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
            // The same window filter is reused so the sample reason comes from within the counted
            // range. A null source path compares as SQL null, so that group may get no sample
            // reason.
            var latestReason = await db.Set<ValraVan.Framework.Persistence.SilentEvent>().AsNoTracking()
                .Where(x => x.RecordedAtUtc >= since
                    && x.Code == entry.Code
                    && x.SourceEntityPath == entry.SourceEntityPath)
                .OrderByDescending(x => x.RecordedAtUtc)
                .Select(x => x.Reason)
                .FirstOrDefaultAsync(ct)
                .ConfigureAwait(false);

            buckets.Add(new SilentEventBucket
            {
                Code = entry.Code,
                SourceEntityPath = entry.SourceEntityPath,
                Count = entry.Count,
                LastSeenUtc = entry.LastSeen,
                SampleReason = latestReason,
            });
        }

        return buckets;
    }
}
