/*
 * Keeps an inbox of received messages in Redis. Each message is stored as camel-case JSON under a
 * per-id string key that expires after the idempotency window, and its id is tracked in a pending
 * set or a processed set under the same prefix. Adding uses a set-if-not-exists write, so a second
 * add of the same id within the window reports a duplicate instead of storing it. Readers list the
 * pending set, fetch all bodies in one multi-key get, and filter by status, retry count and retry
 * time. The mark methods rewrite the body with a fresh expiry, and cleanup deletes old processed
 * bodies and drops set entries whose body has expired.
 */
using System.Text.Json;
using ValraVan.SharedKernel;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using StackExchange.Redis;
using ValraVan.Storage.Abstractions;

namespace ValraVan.Infrastructure.Messaging;

/// <summary>
/// Redis-based inbox for reliable message processing (receiving side).
/// Rejects duplicate messages through idempotency keys.
/// Messages are stored with TTL.
/// </summary>
public class RedisInbox : IInbox
{
    /// <summary>
    /// Chosen once from the configured database number; every body key and both sets below live in
    /// this database.
    /// </summary>
    private readonly IDatabase _db;
    private readonly RedisInboxOptions _options;
    private readonly ILogger<RedisInbox> _logger;

    public RedisInbox(
        IConnectionMultiplexer redis,
        IOptions<RedisInboxOptions> options,
        ILogger<RedisInbox> logger)
    {
        ArgumentNullException.ThrowIfNull(redis);
        // Options are read before the database is selected, because the database number comes from
        // them; a null connection, options or logger throws ArgumentNullException.
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _db = redis.GetDatabase(_options.Database);
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// With the default prefix "inbox" and id "m1", the body key is "inbox:m1", next to the sets
    /// "inbox:pending" and "inbox:processed".
    /// </summary>
    private string GetKey(string messageId) => $"{_options.KeyPrefix}:{messageId}";
    private string GetPendingSetKey() => $"{_options.KeyPrefix}:pending";
    private string GetProcessedSetKey() => $"{_options.KeyPrefix}:processed";

    /// <inheritdoc/>
    public async Task<bool> AddAsync(InboxMessage message, CancellationToken cancellationToken = default)
    {
        // The body key doubles as the idempotency marker: while it exists, the same id cannot be
        // added again.
        var key = GetKey(message.Id);

        // Try to set the message (NX = only if not exists)
        var wasSet = await _db.StringSetAsync(
            key,
            JsonSerializer.Serialize(message, SafeJson.CamelCase),
            _options.IdempotencyWindow,
            When.NotExists);

        // The id joins the pending set only when the body was newly written, so a duplicate never
        // re-adds it. The two writes are separate calls.
        if (wasSet)
        {
            // Add to pending set for fast lookup
            await _db.SetAddAsync(GetPendingSetKey(), message.Id);
            _logger.LogDebug("Added message {MessageId} to inbox", message.Id);
        }
        else
        {
            _logger.LogDebug("Message {MessageId} already exists in inbox (duplicate)", message.Id);
        }

        return wasSet;
    }

    /// <inheritdoc/>
    public async Task<int> AddBatchAsync(IEnumerable<InboxMessage> messages, CancellationToken cancellationToken = default)
    {
        // Materialised once so the list can be counted and indexed by position when pairing
        // results with messages.
        var messageList = messages as IList<InboxMessage> ?? messages.ToList();
        if (messageList.Count == 0)
            return 0;

        // Commands queued on a batch are only sent by Execute, so awaiting them before that would
        // never complete.
        var batch = _db.CreateBatch();
        var added = 0;

        // First check which messages don't exist (to count accurately)
        var setTasks = new List<Task<bool>>(messageList.Count);
        foreach (var message in messageList)
        {
            var key = GetKey(message.Id);
            var json = JsonSerializer.Serialize(message, SafeJson.CamelCase);
            
            // Tasks are stored in message order so that setTasks[i] answers for messageList[i]; if
            // the list holds the same new id twice, the first write succeeds and the second
            // reports a duplicate.
            setTasks.Add(batch.StringSetAsync(key, json, _options.IdempotencyWindow, When.NotExists));
        }

        batch.Execute();
        await Task.WhenAll(setTasks);

        // Add successfully set messages to pending set
        var addTasks = new List<Task>();
        var pendingSetKey = GetPendingSetKey();
        
        var batchForPending = _db.CreateBatch();
        for (int i = 0; i < setTasks.Count; i++)
        {
            // All tasks have completed after WhenAll, so Result returns at once.
            if (setTasks[i].Result)
            {
                addTasks.Add(batchForPending.SetAddAsync(pendingSetKey, messageList[i].Id));
                added++;
                _logger.LogDebug("Added message {MessageId} to inbox", messageList[i].Id);
            }
            else
            {
                _logger.LogDebug("Message {MessageId} already exists in inbox (duplicate)", messageList[i].Id);
            }
        }

        // Sent even when nothing was added; the return value counts only messages whose body was
        // newly written.
        batchForPending.Execute();
        await Task.WhenAll(addTasks);

        return added;
    }

    /// <inheritdoc/>
    public async Task<bool> ExistsAsync(string messageId, CancellationToken cancellationToken = default)
    {
        // True while the body key has not expired, whatever its status; once the idempotency
        // window passes, even a processed id reads as absent.
        return await _db.KeyExistsAsync(GetKey(messageId));
    }

    /// <inheritdoc/>
    public async Task<IEnumerable<InboxMessage>> GetPendingAsync(int limit = 100, CancellationToken cancellationToken = default)
    {
        // Get message IDs from pending set
        var messageIds = await _db.SetMembersAsync(GetPendingSetKey());
        var messages = new List<InboxMessage>();

        // Fetch every ID, since some may be expired or failed; the limit applies to results
        if (messageIds.Length == 0)
            return messages;
        var now = DateTime.UtcNow;

        // Batch fetch all message details
        var keys = messageIds.Select(id => (RedisKey)GetKey(id.ToString())).ToArray();
        // The multi-key get returns values in key order, with expired or missing keys as null, so
        // values[i] belongs to messageIds[i].
        var values = await _db.StringGetAsync(keys);

        for (int i = 0; i < values.Length; i++)
        {
            // Ids whose body has expired are skipped here but stay in the pending set.
            if (!values[i].IsNullOrEmpty)
            {
                var message = JsonSerializer.Deserialize<InboxMessage>(values[i].ToString(), SafeJson.CamelCase);
                // A message that failed once gets RetryAfter ten seconds ahead and is left out
                // until that time passes.
                if (message != null && message.Status == InboxStatus.Pending &&
                    (message.RetryAfter == null || message.RetryAfter <= now))
                {
                    messages.Add(message);

                    // Set member order is not defined by Redis, so which messages fill the limit
                    // is arbitrary. With a limit of zero or less, the first match is still
                    // returned.
                    if (messages.Count >= limit)
                        break;
                }
            }
        }

        return messages;
    }

    /// <inheritdoc/>
    public async Task MarkAsProcessedAsync(string messageId, CancellationToken cancellationToken = default)
    {
        var key = GetKey(messageId);
        var value = await _db.StringGetAsync(key);
        
        if (!value.IsNullOrEmpty)
        {
            var message = JsonSerializer.Deserialize<InboxMessage>(value.ToString(), SafeJson.CamelCase);
            if (message != null)
            {
                // ProcessedAt is what CleanupProcessedAsync compares against its cutoff.
                message.Status = InboxStatus.Processed;
                message.ProcessedAt = DateTime.UtcNow;

                // Update message and move between sets
                var batch = _db.CreateBatch();
                // Rewriting the body restarts its expiry at the full window. The three commands
                // are pipelined together but not run as a transaction.
                var tasks = new[]
                {
                    batch.StringSetAsync(key, JsonSerializer.Serialize(message, SafeJson.CamelCase), _options.IdempotencyWindow),
                    batch.SetRemoveAsync(GetPendingSetKey(), messageId),
                    batch.SetAddAsync(GetProcessedSetKey(), messageId)
                };
                batch.Execute();
                await Task.WhenAll(tasks);
            }
            else
            {
                // Reached when the stored JSON deserialises to null; only the set membership
                // changes.
                var batch = _db.CreateBatch();
                var tasks = new[]
                {
                    batch.SetRemoveAsync(GetPendingSetKey(), messageId),
                    batch.SetAddAsync(GetProcessedSetKey(), messageId)
                };
                batch.Execute();
                await Task.WhenAll(tasks);
            }
        }
        else
        {
            // Move between sets even if message doesn't exist
            var batch = _db.CreateBatch();
            var tasks = new[]
            {
                batch.SetRemoveAsync(GetPendingSetKey(), messageId),
                batch.SetAddAsync(GetProcessedSetKey(), messageId)
            };
            batch.Execute();
            await Task.WhenAll(tasks);
        }

        // Logged on every path, including when no body was found.
        _logger.LogDebug("Marked message {MessageId} as processed", messageId);
    }

    /// <inheritdoc/>
    public async Task MarkAsFailedAsync(string messageId, string errorMessage, CancellationToken cancellationToken = default)
    {
        // When the body has expired or is missing, nothing is written and no error is raised.
        var key = GetKey(messageId);
        var value = await _db.StringGetAsync(key);
        
        if (!value.IsNullOrEmpty)
        {
            var message = JsonSerializer.Deserialize<InboxMessage>(value.ToString(), SafeJson.CamelCase);
            if (message != null)
            {
                // The count is raised before the limit check. With MaxRetries 3, the first two
                // failures schedule a retry and the third marks the message Failed.
                message.RetryCount++;
                message.LastError = errorMessage;
                message.LastAttemptAt = DateTime.UtcNow;

                if (message.RetryCount >= message.MaxRetries)
                {
                    // The id stays in the pending set; GetPendingAsync skips it because of its
                    // status.
                    message.Status = InboxStatus.Failed;
                    _logger.LogWarning("Message {MessageId} failed after {RetryCount} attempts: {Error}", 
                        messageId, message.RetryCount, errorMessage);
                }
                else
                {
                    // Calculate retry delay with exponential backoff
                    var delay = TimeSpan.FromSeconds(Math.Pow(2, message.RetryCount) * 5);
                    // The delay doubles per attempt: RetryCount 1 gives 2^1×5 = 10 seconds, 2
                    // gives 20 seconds, 3 gives 40 seconds.
                    message.RetryAfter = DateTime.UtcNow.Add(delay);
                    _logger.LogDebug("Message {MessageId} failed (attempt {RetryCount}), retry after {RetryAfter}", 
                        messageId, message.RetryCount, message.RetryAfter);
                }

                // An unconditional write that replaces the body and restarts its expiry.
                await _db.StringSetAsync(
                    key,
                    JsonSerializer.Serialize(message, SafeJson.CamelCase),
                    _options.IdempotencyWindow);
            }
        }
    }

    /// <inheritdoc/>
    public async Task<IEnumerable<InboxMessage>> GetRetryableAsync(int maxRetries = 3, int limit = 100, CancellationToken cancellationToken = default)
    {
        // Get pending message IDs
        var messageIds = await _db.SetMembersAsync(GetPendingSetKey());
        var messages = new List<InboxMessage>();
        var now = DateTime.UtcNow;

        // Batch fetch to reduce round trips; every ID, since some may be expired or failed
        if (messageIds.Length == 0)
            return messages;

        var keys = messageIds.Select(id => (RedisKey)GetKey(id.ToString())).ToArray();
        var values = await _db.StringGetAsync(keys);

        for (int i = 0; i < values.Length; i++)
        {
            if (!values[i].IsNullOrEmpty)
            {
                var message = JsonSerializer.Deserialize<InboxMessage>(values[i].ToString(), SafeJson.CamelCase);
                // Only messages that have failed at least once qualify, bounded by the caller's
                // maxRetries rather than the message's own MaxRetries. With maxRetries 3, retry
                // counts 1 and 2 are returned once their RetryAfter has passed.
                if (message != null &&
                    message.Status == InboxStatus.Pending &&
                    message.RetryCount > 0 &&
                    message.RetryCount < maxRetries &&
                    (message.RetryAfter == null || message.RetryAfter <= now))
                {
                    messages.Add(message);

                    if (messages.Count >= limit)
                        break;
                }
            }
        }

        return messages;
    }

    /// <inheritdoc/>
    public async Task<long> CleanupProcessedAsync(TimeSpan olderThan, CancellationToken cancellationToken = default)
    {
        // With olderThan of one hour at 12:00, messages processed before 11:00 are removed.
        var cutoff = DateTime.UtcNow - olderThan;
        var count = 0L;

        // Get processed message IDs
        var messageIds = await _db.SetMembersAsync(GetProcessedSetKey());
        if (messageIds.Length == 0)
            return 0;

        // Batch fetch to check timestamps
        var keys = messageIds.Select(id => (RedisKey)GetKey(id.ToString())).ToArray();
        var values = await _db.StringGetAsync(keys);

        // Collect keys to delete
        var keysToDelete = new List<RedisKey>();
        var idsToRemove = new List<RedisValue>();

        for (int i = 0; i < values.Length; i++)
        {
            if (!values[i].IsNullOrEmpty)
            {
                var message = JsonSerializer.Deserialize<InboxMessage>(values[i].ToString(), SafeJson.CamelCase);
                // A body without ProcessedAt keeps both its key and its set entry.
                if (message?.ProcessedAt != null && message.ProcessedAt < cutoff)
                {
                    keysToDelete.Add(keys[i]);
                    idsToRemove.Add(messageIds[i]);
                }
            }
            else
            {
                // Clean up orphaned set entries
                idsToRemove.Add(messageIds[i]);
            }
        }

        // When every body is recent, no batch is sent.
        if (keysToDelete.Count > 0 || idsToRemove.Count > 0)
        {
            // Execute cleanup in a batch
            var batch = _db.CreateBatch();
            // At most two commands are queued: one multi-key delete and one multi-member set
            // removal.
            var tasks = new List<Task>(2);

            if (keysToDelete.Count > 0)
            {
                tasks.Add(batch.KeyDeleteAsync(keysToDelete.ToArray()));
            }

            if (idsToRemove.Count > 0)
            {
                tasks.Add(batch.SetRemoveAsync(GetProcessedSetKey(), idsToRemove.ToArray()));
            }

            batch.Execute();
            await Task.WhenAll(tasks);
        }

        // Counts deleted bodies only, so a run that just drops orphaned ids returns 0.
        count = keysToDelete.Count;
        if (count > 0)
            _logger.LogInformation("Cleaned up {Count} processed inbox messages", count);

        return count;
    }

    /// <inheritdoc/>
    public async Task<InboxStatistics> GetStatisticsAsync(CancellationToken cancellationToken = default)
    {
        // Set sizes include failed ids still in the pending set and ids whose bodies have expired.
        // The two reads are separate calls, so they are not one snapshot.
        var pendingCount = await _db.SetLengthAsync(GetPendingSetKey());
        var processedCount = await _db.SetLengthAsync(GetProcessedSetKey());

        return new InboxStatistics
        {
            PendingCount = pendingCount,
            ProcessedCount = processedCount,
            TotalCount = pendingCount + processedCount
        };
    }
}

/// <summary>
/// Configuration options for Redis inbox.
/// </summary>
public class RedisInboxOptions
{
    /// <summary>Redis database number (default: 3).</summary>
    public int Database { get; set; } = 3;

    /// <summary>Key prefix for inbox entries (default: "inbox").</summary>
    public string KeyPrefix { get; set; } = "inbox";

    /// <summary>How long to remember message IDs for idempotency (default: 24 hours).</summary>
    public TimeSpan IdempotencyWindow { get; set; } = TimeSpan.FromHours(24);
}
