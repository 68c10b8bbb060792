/*
 * Persists dead letters through a context factory. Each call creates its own context and disposes
 * it when done, so no tracked entities carry over between calls. New entries start pending.
 * GetEntriesAsync lists pending entries oldest first, and RetryAsync or ResolveAsync stamps a
 * resolution and time on an entry. GetStatisticsAsync counts entries per resolution, and
 * CleanupResolvedAsync bulk-deletes resolved entries past an age.
 */
using Microsoft.EntityFrameworkCore;

namespace Dispatch.IO.Outbox.EfCore;

/// <summary>
/// Provider-agnostic dead-letter store backed by Entity Framework Core.
///
/// Resolutions mutate <c>ResolvedAt</c> / <c>Resolution</c> rather than
/// deleting rows. <c>CleanupResolvedAsync</c> removes resolved entries created
/// before the given age.
/// </summary>
public sealed class EfCoreDeadLetterStore(IDbContextFactory<DeadLetterDbContext> dbFactory) : IDeadLetterStore
{
    private readonly IDbContextFactory<DeadLetterDbContext> _dbFactory = dbFactory ?? throw new ArgumentNullException(nameof(dbFactory));

    /// <inheritdoc />
    public async Task AddAsync(DeadLetterEntry entry, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(entry);

        var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // The context is disposed asynchronously even if the save throws, and the dispose await
        // also skips the captured context.
        await using var dbScope = db.ConfigureAwait(false);
        db.DeadLetterEntries.Add(entry);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DeadLetterEntry>> GetEntriesAsync(int limit, string? reason, CancellationToken ct)
    {
        var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        await using var dbScope = db.ConfigureAwait(false);

        // Tracking is off because the results are only returned, never saved. An entry counts as
        // pending when ResolvedAt is null, and a null reason means no reason filter.
        var query = db.DeadLetterEntries.AsNoTracking()
            .Where(e => e.ResolvedAt == null);

        if (reason is not null)
        {
            query = query.Where(e => e.Reason == reason);
        }

        // Ordering is by stored ticks, oldest first. A limit of zero yields an empty list.
        return await query
            .OrderBy(e => e.CreatedAt)
            .Take(limit)
            .ToListAsync(ct)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task RetryAsync(Guid entryId, CancellationToken ct)
    {
        var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        await using var dbScope = db.ConfigureAwait(false);
        // A new context starts empty, so FindAsync goes to the database. An unknown id leaves
        // nothing changed and throws nothing.
        var entry = await db.DeadLetterEntries.FindAsync([entryId], ct).ConfigureAwait(false);
        if (entry is not null)
        {
            // This only marks the row; nothing here re-sends the message.
            entry.Resolution = DeadLetterResolution.Retried;
            entry.ResolvedAt = DateTimeOffset.UtcNow;
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        }
    }

    /// <inheritdoc />
    public async Task ResolveAsync(Guid entryId, DeadLetterResolution resolution, CancellationToken ct)
    {
        var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        await using var dbScope = db.ConfigureAwait(false);
        var entry = await db.DeadLetterEntries.FindAsync([entryId], ct).ConfigureAwait(false);
        if (entry is not null)
        {
            entry.Resolution = resolution;
            entry.ResolvedAt = DateTimeOffset.UtcNow;
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        }
    }

    /// <inheritdoc />
    public async Task<int> CleanupResolvedAsync(TimeSpan olderThan, CancellationToken ct)
    {
        // The filter uses CreatedAt, not ResolvedAt, so an entry created long ago and resolved a
        // minute ago is deleted in the same pass. For example, olderThan of 7 days at noon on day
        // 10 deletes resolved entries created before noon on day 3.
        var cutoff = DateTimeOffset.UtcNow.Subtract(olderThan);
        var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        await using var dbScope = db.ConfigureAwait(false);
        // ExecuteDeleteAsync runs a single DELETE without loading rows and returns the number of
        // rows removed.
        var deleted = await db.DeadLetterEntries
            .Where(e => e.ResolvedAt != null && e.CreatedAt < cutoff)
            .ExecuteDeleteAsync(ct)
            .ConfigureAwait(false);

        return deleted;
    }

    /// <inheritdoc />
    public async Task<DeadLetterStatistics> GetStatisticsAsync(CancellationToken ct)
    {
        var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        await using var dbScope = db.ConfigureAwait(false);

        // Grouping runs in the database and returns one row per distinct Resolution, with pending
        // entries grouped under a null key.
        var grouped = await db.DeadLetterEntries
            .GroupBy(e => e.Resolution)
            .Select(g => new { Resolution = g.Key, Count = (long)g.Count() })
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // Any counter whose group has no rows stays at zero.
        long pending = 0, retried = 0, discarded = 0, resolved = 0;
        foreach (var row in grouped)
        {
            switch (row.Resolution)
            {
                case null:
                    pending = row.Count;
                    break;
                case DeadLetterResolution.Retried:
                    retried = row.Count;
                    break;
                case DeadLetterResolution.Discarded:
                    discarded = row.Count;
                    break;
                case DeadLetterResolution.Resolved:
                    resolved = row.Count;
                    break;
            }
        }

        return new DeadLetterStatistics(pending, retried, discarded, resolved);
    }
}
