using System.Collections.Concurrent;
using System.Text.Json;
using ValraVan.Application.Audit;
using ValraVan.SharedKernel;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

namespace ValraVan.Infrastructure.Audit;

/// <summary>
/// Redis-based audit logger that stores events using sorted sets for efficient querying.
/// </summary>
public class RedisAuditLogger : IAuditLogger, IAsyncDisposable, IDisposable
{
    private readonly IConnectionMultiplexer _redis;
    private readonly IDatabase _db;
    private readonly RedisAuditLoggerOptions _options;
    private readonly ILogger<RedisAuditLogger> _logger;
    private readonly ConcurrentQueue<(AuditEvent Event, int Attempts)> _pendingEvents = new();
    private readonly SemaphoreSlim _flushLock = new(1, 1);
    private readonly Timer _flushTimer;
    private long _droppedCount;
    private bool _disposed;

    /// <summary>
    /// Starts a flush timer whose first tick fires after one FlushInterval and then repeats at that
    /// interval; each tick starts a flush without awaiting it.
    /// </summary>
    public RedisAuditLogger(
        IConnectionMultiplexer redis,
        RedisAuditLoggerOptions options,
        ILogger<RedisAuditLogger> logger)
    {
        _redis = redis ?? throw new ArgumentNullException(nameof(redis));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        // All audit keys live in the configured database number, which by default differs from the
        // one the approval throttle uses.
        _db = _redis.GetDatabase(_options.Database);
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Start background flush timer
        _flushTimer = new Timer(
            _ => _ = FlushPendingAsync(),
            null,
            _options.FlushInterval,
            _options.FlushInterval);
    }

    /// <inheritdoc />
    public async Task LogAsync(AuditEvent auditEvent, CancellationToken cancellationToken = default)
    {
        try
        {
            await WriteEventAsync(_db, auditEvent);
        }
        catch (Exception ex)
        {
            // On a failed direct write the event joins the retry queue with one attempt already
            // counted, so with MaxWriteAttempts of 10 it gets at most nine more tries from the
            // flush loop.
            _logger.LogError(ex, "Failed to write audit event: {EventId}", auditEvent.Id);
            // Keep the event queued for the next flush cycle instead of dropping it.
            EnqueueBounded(auditEvent, attempts: 1);
        }
    }

    /// <inheritdoc />
    public void Log(AuditEvent auditEvent)
    {
        // Fire and forget
        EnqueueBounded(auditEvent, attempts: 0);

        // Flush if buffer is full
        if (_pendingEvents.Count >= _options.BatchSize)
        {
            // Not awaited: Log stays synchronous, and if a flush is already running this one
            // returns at once because it does not wait for the lock.
            _ = FlushPendingAsync();
        }
    }

    /// <summary>
    /// Queues an event for the next flush, enforcing <see cref="RedisAuditLoggerOptions.MaxPendingEvents"/>:
    /// oldest are shed (counted + logged) instead of growing without bound.
    /// </summary>
    private void EnqueueBounded(AuditEvent auditEvent, int attempts)
    {
        _pendingEvents.Enqueue((auditEvent, attempts));
        // When the cap is exceeded the oldest queued event is dequeued and discarded, so the event
        // just added always survives; the loop stops once the count is back at the cap or the
        // queue is empty.
        while (_pendingEvents.Count > _options.MaxPendingEvents
               && _pendingEvents.TryDequeue(out _))
        {
            var dropped = Interlocked.Increment(ref _droppedCount);
            // Logs the first drop and then every thousandth (1, 1000, 2000, ...), so a long outage
            // leaves a running total without writing one log line per lost event.
            if (dropped == 1 || dropped % 1000 == 0)
            {
                _logger.LogError(
                    "Audit queue overflow: {DroppedTotal} events dropped so far (cap {Cap}) — "
                    + "Redis writes are failing or falling behind",
                    dropped, _options.MaxPendingEvents);
            }
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<AuditEvent>> GetByActorAsync(
        string actorId,
        DateTime? from = null,
        DateTime? until = null,
        int limit = 100,
        CancellationToken cancellationToken = default)
    {
        var indexKey = BuildActorIndexKey(actorId);

        // Scores are DateTime ticks, so from and until bound the range directly; a missing bound
        // becomes infinity. Results come newest first and are capped at limit.
        var eventIds = await _db.SortedSetRangeByScoreAsync(
            indexKey,
            from?.Ticks ?? double.NegativeInfinity,
            until?.Ticks ?? double.PositiveInfinity,
            order: Order.Descending,
            take: limit);

        return await GetEventsByIdsAsync(_db, eventIds);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<AuditEvent>> GetByResourceAsync(
        string resourceType,
        string? resourceId = null,
        DateTime? from = null,
        DateTime? until = null,
        int limit = 100,
        CancellationToken cancellationToken = default)
    {
        // With no resourceId the query reads the index that holds every event of that type, not
        // just one resource.
        var indexKey = resourceId != null
            ? BuildResourceIndexKey(resourceType, resourceId)
            : BuildResourceTypeIndexKey(resourceType);

        var eventIds = await _db.SortedSetRangeByScoreAsync(
            indexKey,
            from?.Ticks ?? double.NegativeInfinity,
            until?.Ticks ?? double.PositiveInfinity,
            order: Order.Descending,
            take: limit);

        return await GetEventsByIdsAsync(_db, eventIds);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<AuditEvent>> GetByActionAsync(
        AuditAction action,
        DateTime? from = null,
        DateTime? until = null,
        int limit = 100,
        CancellationToken cancellationToken = default)
    {
        var indexKey = BuildActionIndexKey(action);

        var eventIds = await _db.SortedSetRangeByScoreAsync(
            indexKey,
            from?.Ticks ?? double.NegativeInfinity,
            until?.Ticks ?? double.PositiveInfinity,
            order: Order.Descending,
            take: limit);

        return await GetEventsByIdsAsync(_db, eventIds);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<AuditEvent>> GetRecentAsync(
        int limit = 100,
        CancellationToken cancellationToken = default)
    {
        var timelineKey = BuildTimelineKey();

        // Rank range 0..limit-1 in descending order returns the newest limit events; a limit of 0
        // gives stop -1, which Redis reads as the last element, so every entry comes back.
        var eventIds = await _db.SortedSetRangeByRankAsync(
            timelineKey,
            start: 0,
            stop: limit - 1,
            order: Order.Descending);

        return await GetEventsByIdsAsync(_db, eventIds);
    }

    /// <summary>
    /// Writes an event and applies the per-event TTL.
    /// </summary>
    private async Task WriteEventAsync(IDatabase db, AuditEvent auditEvent)
    {
        var eventKey = BuildEventKey(auditEvent.Id);
        var json = JsonSerializer.Serialize(auditEvent, SafeJson.CamelCase);
        // The score is Timestamp.Ticks with no UTC conversion, so timestamps and query bounds
        // should share a DateTimeKind or ranges shift by the offset.
        var score = auditEvent.Timestamp.Ticks;

        // Batch all operations for efficiency
        var batch = db.CreateBatch();
        var tasks = new List<Task>(8);

        // Store event JSON
        tasks.Add(batch.StringSetAsync(eventKey, json, _options.RetentionPeriod));

        // Add to timeline sorted set
        tasks.Add(batch.SortedSetAddAsync(BuildTimelineKey(), auditEvent.Id, score));

        // Add to actor index
        tasks.Add(batch.SortedSetAddAsync(BuildActorIndexKey(auditEvent.ActorId), auditEvent.Id, score));

        // Add to resource type index
        tasks.Add(batch.SortedSetAddAsync(BuildResourceTypeIndexKey(auditEvent.ResourceType), auditEvent.Id, score));

        // Add to resource-specific index if ID provided
        if (!string.IsNullOrEmpty(auditEvent.ResourceId))
        {
            tasks.Add(batch.SortedSetAddAsync(
                BuildResourceIndexKey(auditEvent.ResourceType, auditEvent.ResourceId),
                auditEvent.Id,
                score));
        }

        // Add to action index
        tasks.Add(batch.SortedSetAddAsync(BuildActionIndexKey(auditEvent.Action), auditEvent.Id, score));

        // Add to tenant index if present
        if (!string.IsNullOrEmpty(auditEvent.TenantId))
        {
            tasks.Add(batch.SortedSetAddAsync(BuildTenantIndexKey(auditEvent.TenantId), auditEvent.Id, score));
        }

        // Add to outcome index
        if (auditEvent.Outcome != AuditOutcome.Unknown)
        {
            tasks.Add(batch.SortedSetAddAsync(BuildOutcomeIndexKey(auditEvent.Outcome), auditEvent.Id, score));
        }

        // Send the batch and wait for all writes
        batch.Execute();
        // If any index write fails the exception propagates and the whole event is retried. The
        // writes are idempotent adds, so a retry just rewrites the same members and scores.
        await Task.WhenAll(tasks);

        // Cleanup old entries occasionally
        await TrimIndicesAsync(db);
    }

    /// <summary>
    /// Gets events by their IDs.
    /// </summary>
    private async Task<IReadOnlyList<AuditEvent>> GetEventsByIdsAsync(
        IDatabase db,
        RedisValue[] eventIds)
    {
        if (eventIds.Length == 0)
        {
            return Array.Empty<AuditEvent>();
        }

        // Get all event JSON in a single batch
        var keys = eventIds.Select(id => (RedisKey)BuildEventKey(id!)).ToArray();
        var jsonValues = await db.StringGetAsync(keys);

        var events = new List<AuditEvent>(eventIds.Length);
        foreach (var json in jsonValues)
        {
            if (json.HasValue)
            {
                try
                {
                    var auditEvent = System.Text.Json.JsonSerializer.Deserialize<AuditEvent>((string)json!, SafeJson.CamelCase);
                    if (auditEvent != null)
                    {
                        events.Add(auditEvent);
                    }
                }
                catch (System.Text.Json.JsonException ex)
                {
                    // A body that cannot be parsed is logged and skipped, so one corrupt entry
                    // does not fail the whole query.
                    _logger.LogWarning(ex, "Failed to deserialize audit event");
                }
            }
        }

        return events;
    }

    /// <summary>
    /// Flushes pending events.
    /// Events whose write throws are re-queued (bounded by
    /// <see cref="RedisAuditLoggerOptions.MaxWriteAttempts"/>) so the audit ledger never
    /// silently loses rows. If <paramref name="waitForLock"/> is false and another flush is
    /// already running, this flush is skipped (the other one drains the queue).
    /// </summary>
    private async Task FlushPendingAsync(bool waitForLock = false)
    {
        // This cheap check avoids touching the semaphore when there is nothing to write.
        if (_pendingEvents.IsEmpty)
        {
            return;
        }

        if (waitForLock)
        {
            await _flushLock.WaitAsync();
        }
        else if (!await _flushLock.WaitAsync(0))
        {
            return;
        }

        try
        {
            var flushed = 0;

            // Drains in chunks of BatchSize until the queue is empty or a chunk has a failure.
            while (!_pendingEvents.IsEmpty)
            {
                var batch = new List<(AuditEvent Event, int Attempts)>(_options.BatchSize);
                while (batch.Count < _options.BatchSize && _pendingEvents.TryDequeue(out var item))
                {
                    batch.Add(item);
                }

                if (batch.Count == 0)
                {
                    break;
                }

                var anyFailure = false;
                foreach (var (auditEvent, attempts) in batch)
                {
                    try
                    {
                        await WriteEventAsync(_db, auditEvent);
                        flushed++;
                    }
                    catch (Exception ex)
                    {
                        anyFailure = true;
                        // attempts counts earlier failures, so attempts + 1 includes the current
                        // one; an event queued with 0 is dropped on its tenth failure when the
                        // maximum is 10.
                        if (attempts + 1 >= _options.MaxWriteAttempts)
                        {
                            _logger.LogError(
                                ex,
                                "Dropping audit event {EventId} after {Attempts} failed write attempts",
                                auditEvent.Id, attempts + 1);
                        }
                        else
                        {
                            // Requeued at the tail behind newer events, so retries do not keep
                            // events in timestamp order; ordering comes from the scores, not from
                            // write order.
                            _pendingEvents.Enqueue((auditEvent, attempts + 1));
                        }
                    }
                }

                // Stop draining in one pass if Redis is unhealthy — retry on the next cycle.
                if (anyFailure)
                {
                    // Leaving after a failing chunk keeps requeued events from being retried
                    // immediately in the same pass against a Redis that just failed.
                    break;
                }
            }

            if (flushed > 0)
            {
                _logger.LogDebug("Flushed {Count} audit events", flushed);
            }
        }
        finally
        {
            // Released in finally so a throwing write cannot leave the lock held and block every
            // later flush, including the one on dispose.
            _flushLock.Release();
        }
    }

    /// <summary>
    /// Trims old entries from the timeline and all indices, with a fixed probability per write.
    /// </summary>
    private async Task TrimIndicesAsync(IDatabase db)
    {
        // Only run occasionally (~1% probability)
        if (Random.Shared.Next(100) != 0)
        {
            return;
        }

        var cutoff = DateTime.UtcNow.Subtract(_options.RetentionPeriod);
        var cutoffScore = cutoff.Ticks;

        try
        {
            // Trim timeline
            await db.SortedSetRemoveRangeByScoreAsync(
                BuildTimelineKey(),
                double.NegativeInfinity,
                cutoffScore);

            // Clean up actor, resource, action, tenant and outcome indices
            var server = db.Multiplexer.GetServers().FirstOrDefault();
            if (server != null)
            {
                var prefix = $"{_options.KeyPrefix}:actor:*";
                // KeysAsync iterates the keyspace in steps; each matching index loses the members
                // scored at or before the cutoff.
                await foreach (var key in server.KeysAsync(database: db.Database, pattern: prefix))
                {
                    await db.SortedSetRemoveRangeByScoreAsync(key, double.NegativeInfinity, cutoffScore);
                }

                prefix = $"{_options.KeyPrefix}:resource-type:*";
                await foreach (var key in server.KeysAsync(database: db.Database, pattern: prefix))
                {
                    await db.SortedSetRemoveRangeByScoreAsync(key, double.NegativeInfinity, cutoffScore);
                }

                prefix = $"{_options.KeyPrefix}:resource:*";
                await foreach (var key in server.KeysAsync(database: db.Database, pattern: prefix))
                {
                    await db.SortedSetRemoveRangeByScoreAsync(key, double.NegativeInfinity, cutoffScore);
                }

                prefix = $"{_options.KeyPrefix}:action:*";
                await foreach (var key in server.KeysAsync(database: db.Database, pattern: prefix))
                {
                    await db.SortedSetRemoveRangeByScoreAsync(key, double.NegativeInfinity, cutoffScore);
                }

                prefix = $"{_options.KeyPrefix}:tenant:*";
                await foreach (var key in server.KeysAsync(database: db.Database, pattern: prefix))
                {
                    await db.SortedSetRemoveRangeByScoreAsync(key, double.NegativeInfinity, cutoffScore);
                }

                prefix = $"{_options.KeyPrefix}:outcome:*";
                await foreach (var key in server.KeysAsync(database: db.Database, pattern: prefix))
                {
                    await db.SortedSetRemoveRangeByScoreAsync(key, double.NegativeInfinity, cutoffScore);
                }
            }
        }
        catch (Exception ex)
        {
            // Trim failures are only logged: the event is already stored, and letting this throw
            // would send it back for a retry.
            _logger.LogWarning(ex, "Failed to trim audit indices");
        }
    }

    #region Key Builders

    private string BuildEventKey(string eventId) => $"{_options.KeyPrefix}:event:{eventId}";

    private string BuildTimelineKey() => $"{_options.KeyPrefix}:timeline";

    private string BuildActorIndexKey(string actorId) =>
        $"{_options.KeyPrefix}:actor:{Uri.EscapeDataString(actorId)}";

    private string BuildResourceTypeIndexKey(string resourceType) =>
        $"{_options.KeyPrefix}:resource-type:{Uri.EscapeDataString(resourceType)}";

    private string BuildResourceIndexKey(string resourceType, string resourceId) =>
        $"{_options.KeyPrefix}:resource:{Uri.EscapeDataString(resourceType)}:{Uri.EscapeDataString(resourceId)}";

    private string BuildActionIndexKey(AuditAction action) =>
        $"{_options.KeyPrefix}:action:{action}";

    private string BuildTenantIndexKey(string tenantId) =>
        $"{_options.KeyPrefix}:tenant:{Uri.EscapeDataString(tenantId)}";

    private string BuildOutcomeIndexKey(AuditOutcome outcome) =>
        $"{_options.KeyPrefix}:outcome:{outcome}";

    #endregion

    #region Dispose

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        // The timer is disposed first so no new tick can start a flush while the final one runs.
        _flushTimer.Dispose();

        // Flush remaining events (wait for any in-flight flush to finish first)
        await FlushPendingAsync(waitForLock: true);

        if (!_pendingEvents.IsEmpty)
        {
            _logger.LogWarning(
                "Disposing audit logger with {Count} unflushed events (Redis writes failing at shutdown)",
                _pendingEvents.Count);
        }

        // The semaphore is disposed only after the final flush has released it.
        _flushLock.Dispose();
        _disposed = true;
        GC.SuppressFinalize(this);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Blocks the caller until the async dispose finishes, including the final flush.
        DisposeAsync().AsTask().GetAwaiter().GetResult();
        GC.SuppressFinalize(this);
    }

    #endregion
}

/// <summary>
/// Configuration options for the Redis audit logger.
/// </summary>
public class RedisAuditLoggerOptions
{
    /// <summary>
    /// Redis database number to use. Default is 1.
    /// </summary>
    public int Database { get; set; } = 1;

    /// <summary>
    /// Prefix for all audit keys. Default is "audit".
    /// </summary>
    public string KeyPrefix { get; set; } = "audit";

    /// <summary>
    /// How long to retain audit events. Default is 30 days.
    /// </summary>
    public TimeSpan RetentionPeriod { get; set; } = TimeSpan.FromDays(30);

    /// <summary>
    /// Interval for flushing pending events. Default is 1 second.
    /// </summary>
    public TimeSpan FlushInterval { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Batch size for flushing events. Default is 100.
    /// </summary>
    public int BatchSize { get; set; } = 100;

    /// <summary>
    /// Maximum events buffered for retry. Above this the oldest are shed (counted +
    /// logged by EnqueueBounded) so a long Redis outage degrades the ledger visibly
    /// instead of growing without bound. Default 10000.
    /// </summary>
    public int MaxPendingEvents { get; set; } = 10000;

    /// <summary>
    /// Write attempts per event before it is dropped for good. Default 10.
    /// </summary>
    public int MaxWriteAttempts { get; set; } = 10;
}
