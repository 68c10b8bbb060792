/*
 * Keeps outbox entries in an EF Core context and moves each one through its states: Pending,
 * claimed by a time-limited lock, then Dispatched, Failed with a backoff, or DeadLetter. A
 * dispatcher first calls ClaimBatchAsync, which stamps a fresh LockedUntil on the rows it wins and
 * returns them. That stamp then acts as an ownership token: the mark, dead-letter and
 * gateway-update methods change a row only while its LockedUntil still equals the value the caller
 * got from the claim. Apart from SaveAsync, every write is a set-based update or a raw delete that
 * bypasses change tracking, so no entity state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;

namespace Dispatch.IO.Outbox.EfCore;

/// <summary>
/// EF Core implementation of <see cref="IOutboxStore"/>. Stateless.
/// </summary>
public sealed class EfCoreOutboxStore : IOutboxStore
{
    /// <summary>
    /// Typed as the base DbContext so the internal constructor can accept any context whose model
    /// maps OutboxEntry.
    /// </summary>
    private readonly DbContext _db;
    private readonly OutboxClaimStrategy _claimStrategy;
    /// <summary>
    /// Supplies per-message-type retry policies, which MarkFailedAsync reads to cap the backoff.
    /// </summary>
    private readonly OutboxDispatcherOptions _options;

    public EfCoreOutboxStore(OutboxDbContext db, OutboxDispatcherOptions? options = null)
        : this((DbContext)db, options) { }

    internal EfCoreOutboxStore(DbContext db, OutboxDispatcherOptions? options = null)
    {
        _db = db;
        // With no options given, a default OutboxDispatcherOptions is used, so _options is never
        // null.
        _options = options ?? new OutboxDispatcherOptions();
        _claimStrategy = _options.ClaimStrategy;
    }

    public Task SaveAsync(OutboxEntry entry, CancellationToken ct)
    {
        // Ride the caller's ambient transaction by simply tracking on this context.
        _db.Set<OutboxEntry>().Add(entry);
        // Nothing is written here; the entry is persisted only when the caller saves the same
        // context.
        return Task.CompletedTask;
    }

    public async Task<IReadOnlyList<OutboxEntry>> ClaimBatchAsync(int batchSize, TimeSpan lockDuration, CancellationToken ct)
    {
        // Execution strategy wrap: on retry-capable providers, ExecuteAsync retries the whole block.
        var strategy = _db.Database.CreateExecutionStrategy();
        return await strategy.ExecuteAsync(async cancellationToken =>
        {
            // The transaction is opened inside the retried delegate, so every attempt starts a new
            // transaction.
            await using var tx = await _db.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            // Taken once so the in-memory filter and the guarded update judge lock and backoff
            // expiry against the same instant.
            var now = DateTimeOffset.UtcNow;

            // Pull a slightly oversized candidate window (ordered by Sequence so insert order is
            // preserved across providers), filter in memory for ClaimableAt, take exactly batchSize.
            // This avoids relying on cross-provider translation of the inline ClaimableAt expression
            // (e.g. DateTimeOffset ?? nulls-first ordering differs across SQLite/SQL Server/PG/MySQL).
            var window = batchSize * 4;
            // Rows are read untracked, so later queries in this method cannot be answered from
            // stale tracked copies.
            var candidates = await _db.Set<OutboxEntry>()
                .AsNoTracking()
                .Where(e => e.Status == EntryStatus.Pending)
                .OrderBy(e => e.CreatedAt)
                .ThenBy(e => e.Sequence)
                .Take(window)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            // Example: with batchSize 10 the window holds 40 rows; if 35 of them are still locked
            // or backing off, only 5 ids come back, even if claimable rows exist beyond the
            // window.
            var ids = candidates
                .Where(e => (e.LockedUntil == null || e.LockedUntil < now)
                         && (e.RetryAfter == null || e.RetryAfter < now))
                .Take(batchSize)
                .Select(e => e.Id)
                .ToList();

            // Committing here closes the transaction even though nothing changed.
            if (ids.Count == 0)
            {
                await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
                return (IReadOnlyList<OutboxEntry>)Array.Empty<OutboxEntry>();
            }

            // Claiming stamps only the lock and leaves Status as Pending; the lock expiry alone
            // marks the row as taken.
            var lockedUntil = DateTimeOffset.UtcNow.Add(lockDuration);
            // The update checks the claim condition again, so a row another dispatcher claimed
            // after the candidate read is left to that dispatcher.
            var claimed = await _db.Set<OutboxEntry>()
                .Where(e => ids.Contains(e.Id)
                         && e.Status == EntryStatus.Pending
                         && (e.LockedUntil == null || e.LockedUntil < now)
                         && (e.RetryAfter == null || e.RetryAfter < now))
                .ExecuteUpdateAsync(s => s
                    .SetProperty(e => e.LockedUntil, lockedUntil),
                    cancellationToken).ConfigureAwait(false);

            // Untracked, so the stamped LockedUntil is read back rather than a tracked stale copy;
            // only rows carrying this claim's LockedUntil are returned.
            var rows = await _db.Set<OutboxEntry>()
                .AsNoTracking()
                .Where(e => ids.Contains(e.Id) && e.LockedUntil == lockedUntil)
                .OrderBy(e => e.CreatedAt)
                .ThenBy(e => e.Sequence)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            // The rows are returned to the caller, whose later calls must pass each row's
            // LockedUntil back as the lock token.
            await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
            return rows;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The update filters on both Id and the caller's lock token. If the lock expired and another
    /// dispatcher re-claimed the row with a new stamp, nothing matches and the call silently has no
    /// effect.
    /// </summary>
    public async Task MarkDispatchedAsync(Guid entryId, DateTimeOffset? lockedUntil, CancellationToken ct)
    {
        await _db.Set<OutboxEntry>()
            .Where(e => e.Id == entryId && e.LockedUntil == lockedUntil)
            .ExecuteUpdateAsync(s => s
                .SetProperty(e => e.DispatchedAt, DateTimeOffset.UtcNow)
                .SetProperty(e => e.Status, EntryStatus.Dispatched),
                ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reading the row and updating it are separate statements. The update repeats the lock filter,
    /// so a row re-claimed in between is left alone.
    /// </summary>
    public async Task MarkFailedAsync(Guid entryId, string errorMessage, DateTimeOffset? lockedUntil, CancellationToken ct)
    {
        // Look up the message type to get the retry policy for backoff.
        var entry = await _db.Set<OutboxEntry>()
            .Where(e => e.Id == entryId && e.LockedUntil == lockedUntil)
            .Select(e => new { e.RetryCount, e.MessageType })
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);

        // Returns without writing when the row is gone or the lock token no longer matches.
        if (entry is null)
            return;

        var newRetryCount = entry.RetryCount + 1;
        // Calculate backoff: min(2^retry seconds, MaxBackoff)
        var policy = _options.RetryPolicyFor(entry.MessageType);
        // Clamping keeps the cap between 1 second and int.MaxValue, so a zero or huge MaxBackoff
        // still yields a usable int.
        var maxBackoffSeconds = (int)Math.Clamp(policy.MaxBackoff.TotalSeconds, 1.0, int.MaxValue);
        // Shifting by 30 or more would overflow int, so the exponent stops at 30. Example: retry 3
        // gives 8 s; retry 9 gives 512 s, which a 300-second MaxBackoff cuts to 300.
        var backoffSeconds = Math.Min(newRetryCount < 30 ? 1 << newRetryCount : 1 << 30, maxBackoffSeconds);
        var retryAfter = DateTimeOffset.UtcNow.AddSeconds(backoffSeconds);

        // Clearing LockedUntil releases the row; RetryAfter then holds it back until the backoff
        // has passed.
        await _db.Set<OutboxEntry>()
            .Where(e => e.Id == entryId && e.LockedUntil == lockedUntil)
            .ExecuteUpdateAsync(s => s
                .SetProperty(e => e.LastError, errorMessage)
                .SetProperty(e => e.RetryCount, newRetryCount)
                .SetProperty(e => e.LockedUntil, (DateTimeOffset?)null)
                .SetProperty(e => e.Status, EntryStatus.Failed)
                .SetProperty(e => e.RetryAfter, retryAfter),
                ct).ConfigureAwait(false);
    }

    public async Task DeadLetterAsync(Guid entryId, string reason, DateTimeOffset? lockedUntil, CancellationToken ct)
    {
        await _db.Set<OutboxEntry>()
            .Where(e => e.Id == entryId && e.LockedUntil == lockedUntil)
            .ExecuteUpdateAsync(s => s
                .SetProperty(e => e.LastError, reason)
                .SetProperty(e => e.RetryCount, e => e.MaxRetries)  // Mark as exhausted
                .SetProperty(e => e.LockedUntil, (DateTimeOffset?)null)
                .SetProperty(e => e.Status, EntryStatus.DeadLetter),
                ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Only DeadLetter rows match, so the result is false both for a missing id and for a row in
    /// any other state. LastError is left as it was.
    /// </summary>
    public async Task<bool> RequeueAsync(Guid entryId, CancellationToken ct)
    {
        var affected = await _db.Set<OutboxEntry>()
            .Where(e => e.Id == entryId && e.Status == EntryStatus.DeadLetter)
            .ExecuteUpdateAsync(s => s
                .SetProperty(e => e.Status, EntryStatus.Pending)
                .SetProperty(e => e.RetryCount, 0)
                .SetProperty(e => e.RetryAfter, (DateTimeOffset?)null)
                .SetProperty(e => e.LockedUntil, (DateTimeOffset?)null),
                ct).ConfigureAwait(false);

        return affected > 0;
    }

    public async Task<IReadOnlyList<OutboxEntry>> GetRetryableAsync(int maxRetries, int limit, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        // The doubling is done in long to avoid int overflow and is then capped at int.MaxValue;
        // for example, a limit of 50 reads up to 100 rows.
        var window = Math.Min((long)limit * 2, int.MaxValue);
        var rows = await _db.Set<OutboxEntry>()
            .AsNoTracking()
            .Where(e => e.Status == EntryStatus.Failed && e.RetryCount < maxRetries)
            .OrderBy(e => e.CreatedAt)
            .ThenBy(e => e.Sequence)
            .Take((int)window)
            .ToListAsync(ct).ConfigureAwait(false);

        // RetryAfter is filtered in memory after the ordered read, so fewer than limit rows can
        // come back when many are still backing off.
        return rows
            .Where(e => e.RetryAfter == null || e.RetryAfter < now)
            .Take(limit)
            .ToList();
    }

    public async Task<int> CleanupDispatchedAsync(TimeSpan olderThan, CancellationToken ct)
    {
        // Falls back to a fixed table name when the model yields no table for OutboxEntry.
        var tableName = _db.Model.FindEntityType(typeof(OutboxEntry))?.GetTableName() ?? "OutboxEntries";
        // The cutoff is passed as a UTC tick count, not as a DateTimeOffset.
        var cutoff = (DateTimeOffset.UtcNow - olderThan).UtcTicks;
        const int statusDispatched = (int)EntryStatus.Dispatched;
        if (_db.Database.ProviderName?.Contains("SqlServer", StringComparison.OrdinalIgnoreCase) ?? false)
        {
            // The doubled braces in the interpolated string leave a literal {0}, which
            // ExecuteSqlRawAsync binds as a parameter; tableName and the status number are
            // inlined.
            var rawSql = $"DELETE FROM [{tableName}] WHERE [Status] = {statusDispatched} AND [DispatchedAt] IS NOT NULL AND [DispatchedAt] < {{0}}";
            return await _db.Database
                .ExecuteSqlRawAsync(rawSql, new object[] { cutoff }, ct).ConfigureAwait(false);
        }
        else
        {
            // Providers other than SQL Server get double-quoted identifiers instead of brackets.
            var rawSql = $"DELETE FROM \"{tableName}\" WHERE \"Status\" = {statusDispatched} AND \"DispatchedAt\" IS NOT NULL AND \"DispatchedAt\" < {{0}}";
            return await _db.Database
                .ExecuteSqlRawAsync(rawSql, new object[] { cutoff }, ct).ConfigureAwait(false);
        }
    }

    public async Task<OutboxStatistics> GetStatisticsAsync(CancellationToken ct)
    {
        // Counting happens in the database, so one row comes back per status that has entries.
        var grouped = await _db.Set<OutboxEntry>()
            .GroupBy(e => e.Status)
            .Select(g => new { Status = g.Key, Count = (long)g.Count() })
            .ToListAsync(ct).ConfigureAwait(false);

        long pending = 0, processing = 0, dispatched = 0, failed = 0, deadLetter = 0;

        // Statuses with no entries keep their zero, and status values without a case are ignored.
        foreach (var row in grouped)
        {
            switch (row.Status)
            {
                case EntryStatus.Pending:
                    pending = row.Count;
                    break;
                case EntryStatus.Processing:
                    processing = row.Count;
                    break;
                case EntryStatus.Dispatched:
                    dispatched = row.Count;
                    break;
                case EntryStatus.Failed:
                    failed = row.Count;
                    break;
                case EntryStatus.DeadLetter:
                    deadLetter = row.Count;
                    break;
            }
        }

        return new OutboxStatistics(
            PendingCount: pending,
            ProcessingCount: processing,
            DispatchedCount: dispatched,
            FailedCount: failed,
            DeadLetterCount: deadLetter
        );
    }

    /// <summary>
    /// Replaces the whole stored gateway list rather than appending to it, and only while the
    /// caller's lock token still matches.
    /// </summary>
    public async Task UpdateDispatchedGatewaysAsync(Guid entryId, string[] dispatchedGateways, DateTimeOffset? lockedUntil, CancellationToken ct)
    {
        await _db.Set<OutboxEntry>()
            .Where(e => e.Id == entryId && e.LockedUntil == lockedUntil)
            .ExecuteUpdateAsync(s => s
                .SetProperty(e => e.DispatchedGateways, dispatchedGateways),
                ct).ConfigureAwait(false);
    }
}
