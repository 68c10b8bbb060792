using ValraVan.Storage.Abstractions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace ValraVan.Storage.EfCore.Postgres;

/// <summary>
/// PostgreSQL implementation of <see cref="IResumableEventReader"/> that derives its watermark
/// from the current transaction snapshot and the transactions still in progress in this database.
///
/// This prevents missed events from concurrent transactions that committed out of order.
/// </summary>
public sealed partial class PostgresResumableEventReader : IResumableEventReader
{
    /// <summary>
    /// The context is not disposed here, so its lifetime belongs to the caller.
    /// </summary>
    private readonly ValraVanDbContext _context;
    private readonly IEventTypeRegistry? _eventTypeRegistry;
    private readonly ILogger<PostgresResumableEventReader>? _logger;

    // One-shot, process-wide latch for the unprivileged-watermark warning.
    // Values: 0 = unknown, 1 = can see all, 2 = cannot (warned / or probe failed).
    private static int s_statsVisibility;

    /// <summary>
    /// The registry and logger are optional. Without a logger the unprivileged warning is dropped,
    /// but the latch still records the result.
    /// </summary>
    public PostgresResumableEventReader(
        ValraVanDbContext context,
        IEventTypeRegistry? eventTypeRegistry = null,
        ILogger<PostgresResumableEventReader>? logger = null)
    {
        _context = context;
        _eventTypeRegistry = eventTypeRegistry;
        _logger = logger;
    }

    private async Task WarnIfUnprivilegedOnceAsync(CancellationToken cancellationToken)
    {
        // Any nonzero state means a probe already finished in this process, so later calls skip
        // the role query entirely.
        if (Volatile.Read(ref s_statsVisibility) != 0) return;
        bool canSeeAll;
        try
        {
            canSeeAll = await _context.Database.SqlQuery<bool>($"""
                SELECT (rolsuper OR pg_has_role(current_user, 'pg_read_all_stats', 'member'))
                    AS "Value"
                FROM pg_roles WHERE rolname = current_user
                """).SingleAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception) // Any failure latches without a warning.
        {
            // Only the first finisher sets the latch, so a concurrent probe that succeeded keeps
            // its value. Once failed, the probe is never retried in this process.
            Interlocked.CompareExchange(ref s_statsVisibility, 2, 0);
            return;
        }
        if (canSeeAll)
        {
            Interlocked.CompareExchange(ref s_statsVisibility, 1, 0);
            return;
        }
        // The warning is logged only by the caller whose exchange moved the latch from 0 to 2. If
        // the logger is null, the latch is still set and no warning is ever logged.
        if (Interlocked.CompareExchange(ref s_statsVisibility, 2, 0) == 0 && _logger is not null)
            LogUnprivilegedWatermark(_logger);
    }

    /// <summary>
    /// Get the safe watermark — the commit ID below which all events are guaranteed visible.
    /// </summary>
    public async Task<long> GetSafeWatermarkAsync(CancellationToken cancellationToken = default)
    {
        // The probe runs before the watermark query. The watermark query checks the role again
        // itself, so it does not depend on the latch.
        await WarnIfUnprivilegedOnceAsync(cancellationToken).ConfigureAwait(false);
        return await GetSafeWatermarkCoreAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Computes the watermark from the current snapshot.
    /// </summary>
    private Task<long> GetSafeWatermarkCoreAsync(CancellationToken cancellationToken)
    {
        // When the role can see all backends, the watermark is the smallest transaction ID still
        // in progress in this database, widened from 32 to 64 bits relative to the snapshot xmin
        // (IDs below xmin are taken to lie past the next wrap), or the snapshot xmax when none is
        // in progress. Otherwise it is the server-wide snapshot xmin.
        return _context.Database
            .SqlQuery<long>($"""
                WITH s AS (
                  SELECT pg_snapshot_xmin(pg_current_snapshot())::text::bigint AS xmin8,
                         pg_snapshot_xmax(pg_current_snapshot())::text::bigint AS xmax8,
                         (SELECT rolsuper OR pg_has_role(current_user, 'pg_read_all_stats', 'member')
                            FROM pg_roles WHERE rolname = current_user) AS can_see_all_stats),
                w AS (
                  SELECT backend_xid::text::bigint AS x32
                    FROM pg_stat_activity
                   WHERE datname = current_database() AND backend_xid IS NOT NULL)
                SELECT CASE WHEN s.can_see_all_stats THEN COALESCE(
                         (SELECT min(CASE
                                       WHEN (s.xmin8 - (s.xmin8 % 4294967296) + w.x32) < s.xmin8
                                       THEN (s.xmin8 - (s.xmin8 % 4294967296) + w.x32) + 4294967296
                                       ELSE (s.xmin8 - (s.xmin8 % 4294967296) + w.x32)
                                     END)
                            FROM w),
                         s.xmax8)
                       ELSE s.xmin8 END AS "Value"
                FROM s
                """)
            .SingleAsync(cancellationToken);
    }

    // Logged at most once per process when the role lacks pg_read_all_stats.
    [LoggerMessage(Level = LogLevel.Warning, Message =
        "Resumable event reads are using the SERVER-WIDE transaction watermark because this role " +
        "lacks pg_read_all_stats, so a long transaction in ANY database on this instance will stall " +
        "projections until it ends. GRANT pg_read_all_stats TO the application role to scope the " +
        "watermark to this database — it exposes statistics views, not table data, and grants " +
        "no access this reader does not already have.")]
    private static partial void LogUnprivilegedWatermark(ILogger logger);

    /// <summary>
    /// Read events starting from a cursor.
    /// Only reads events below the safe watermark (all transactions below it are committed).
    /// </summary>
    public async Task<EventBatch> ReadAsync(
        EventCursor from,
        int maxEvents,
        CancellationToken cancellationToken = default)
    {
        // A batch size below 1 is rejected before any query runs.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxEvents, 1);

        // Get safe watermark first — transactions committed below this are guaranteed complete.
        var safeWatermark = await GetSafeWatermarkAsync(cancellationToken).ConfigureAwait(false);

        // Query events in the window: (from.CommitId, safeWatermark).
        // Lexicographic ordering on (CommitId, Sequence) is expressed as
        // (CommitId > fromCommit) OR (CommitId = fromCommit AND Sequence > fromSeq),
        // a simple, index-friendly predicate with no tuple comparison needed.
        List<EventEnvelopeEntity> events =
            await _context.Events
                .AsNoTracking()
                .Where(e =>
                    e.CommitId != null       // must be committed
                    && e.CommitId < safeWatermark   // below safe watermark
                    && ( // lexicographic (CommitId, Sequence) > (from.CommitId, from.Sequence)
                        e.CommitId > from.CommitId
                        || (e.CommitId == from.CommitId && e.Sequence > from.Sequence)
                    ))
                .OrderBy(e => e.CommitId)
                .ThenBy(e => e.Sequence)
                .Take(maxEvents)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

        // End-of-stream: no safe-window rows past the cursor. Reuses
        // the in-hand cursor.
        if (events.Count == 0)
            return new EventBatch(Array.Empty<EventEnvelope>(), from);

        // Compute next cursor from the last (highest) event in the batch.
        EventEnvelopeEntity last = events[^1];
        // CommitId cannot be null here because the query keeps only rows with a CommitId, so the
        // cursor points at the last returned event and the next read starts strictly after it.
        var nextCursor = new EventCursor(last.CommitId!.Value, last.Sequence);

        // Events are mapped only after the cursor is taken, so the cursor always reflects the last
        // stored row in commit order.
        IReadOnlyList<EventEnvelope> envelopes =
            events.Select(r => EventEnvelopeMapper.ToEnvelope(r, _eventTypeRegistry)).ToList();

        // The batch holds at most maxEvents events. A full batch does not mean the stream has
        // ended.
        return new EventBatch(envelopes, nextCursor);
    }
}
