namespace ValraVan.Infrastructure.Stores;

using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Application.Abstractions;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

/// <summary>
/// Per-object cache using Redis hash for direct access.
/// Optional per-object expiry is tracked in a sorted set scored by expiry time.
/// </summary>
public class RedisFocusCacheStore : IFocusCacheStore
{
    /// <summary>
    /// All instances share the database from the injected multiplexer, and every key comes from
    /// FocusKeys, so a focus's hash and TTL set are addressed the same way by every method.
    /// </summary>
    private readonly IDatabase _db;
    private readonly ILogger<RedisFocusCacheStore> _logger;

    // Cache lifetime: 7 days
    private static readonly TimeSpan CacheTtl = TimeSpan.FromDays(7);

    public RedisFocusCacheStore(IConnectionMultiplexer redis, ILogger<RedisFocusCacheStore> logger)
    {
        ArgumentNullException.ThrowIfNull(redis);
        _db = redis.GetDatabase();
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task SetAsync(string focusKey, string objectKey, string json, TimeSpan? ttl = null, CancellationToken ct = default)
    {
        var hashKey = GetHashKey(focusKey);
        var ttlKey = GetTtlKey(focusKey);

        // Use pipelining with explicit batch execution
        var batch = _db.CreateBatch();
        var setTask = batch.HashSetAsync(hashKey, objectKey, json);
        // Each write pushes the whole hash's lifetime back to 7 days, so a focus that keeps being
        // written never loses untouched entries to the key expiry.
        var expireTask = batch.KeyExpireAsync(hashKey, CacheTtl);

        Task? ttlSetTask = null;
        Task? ttlExpireTask = null;

        // Without a ttl, no score is written and any older score for the same object is removed
        // from the sorted set, so it cannot expire the new value.
        if (ttl.HasValue)
        {
            // The expiry is stored as an absolute Unix-millisecond score, e.g. a 90-second ttl set
            // at 1,000,000 ms is stored as 1,090,000, so every reader compares it to its own
            // clock.
            var expiresAtMs = DateTimeOffset.UtcNow.Add(ttl.Value).ToUnixTimeMilliseconds();
            ttlSetTask = batch.SortedSetAddAsync(ttlKey, objectKey, expiresAtMs);
            ttlExpireTask = batch.KeyExpireAsync(ttlKey, CacheTtl);
        }
        else
        {
            ttlSetTask = batch.SortedSetRemoveAsync(ttlKey, objectKey);
        }

        // Execute all commands in the batch
        batch.Execute();

        // Await all operations to ensure proper error handling
        await setTask;
        await expireTask;

        if (ttlSetTask is not null) await ttlSetTask;
        if (ttlExpireTask is not null) await ttlExpireTask;

        _logger.LogDebug(
            "Set cache object '{ObjectKey}' in focus {FocusKey} (ttl={Ttl})",
            objectKey, focusKey, ttl);
    }

    public async Task<string?> GetAsync(string focusKey, string objectKey, CancellationToken ct = default)
    {
        var ttlKey = GetTtlKey(focusKey);

        // Check TTL expiration using the TTL key
        var expiresAtScore = await _db.SortedSetScoreAsync(ttlKey, objectKey);
        // Objects with no score never expire individually; they live only as long as the hash
        // key's 7-day lifetime.
        if (expiresAtScore.HasValue)
        {
            var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // A score equal to now still counts as live here, while GetAllAsync treats score <=
            // now as expired, so the two disagree for exactly one millisecond.
            if (expiresAtScore.Value < nowMs)
            {
                // Expired - delete from both hash and TTL tracking
                _logger.LogDebug("Cache object '{ObjectKey}' expired in focus {FocusKey}, removing", objectKey, focusKey);
                var expiredHashKey = GetHashKey(focusKey);

                // The hash delete and the score removal are pipelined but not transactional, so a
                // concurrent SetAsync between them can have its new value deleted.
                var expiredBatch = _db.CreateBatch();
                var deleteHashTask = expiredBatch.HashDeleteAsync(expiredHashKey, objectKey);
                var deleteTtlTask = expiredBatch.SortedSetRemoveAsync(ttlKey, objectKey);
                expiredBatch.Execute();

                await deleteHashTask;
                await deleteTtlTask;

                return null;
            }
        }

        // Get value from cache
        var hashKey = GetHashKey(focusKey);
        var value = await _db.HashGetAsync(hashKey, objectKey);
        return value.IsNullOrEmpty ? null : value.ToString();
    }

    public async Task<Dictionary<string, string>> GetAllAsync(string focusKey, CancellationToken ct = default)
    {
        var hashKey = GetHashKey(focusKey);
        var ttlKey = GetTtlKey(focusKey);

        // Step 1: Fetch all cache entries
        HashEntry[] entries;
        // A WRONGTYPE reply means the key holds some other Redis type; the key is deleted and the
        // caller gets an empty result rather than an exception.
        int hashCacheOutcome = 0; // 0 none, 1 wrongType-delete-hash
        try
        {
            entries = await _db.HashGetAllAsync(hashKey);
        }
        catch (RedisServerException ex) when (ex.Message.Contains("WRONGTYPE"))
        {
            // Existing Redis key has wrong type — delete and fall back to empty snapshot.
            hashCacheOutcome = 1;
            entries = Array.Empty<HashEntry>();
        }

        if (hashCacheOutcome == 1)
        {
            _logger.LogWarning(
                "WRONGTYPE error on cache hash key {Key}, deleting corrupted key",
                hashKey);
            await _db.KeyDeleteAsync(hashKey);
            return new Dictionary<string, string>();
        }

        // An empty hash skips the TTL lookup entirely, so stale scores in the sorted set are not
        // cleaned up on this path.
        if (entries.Length == 0)
        {
            return new Dictionary<string, string>();
        }

        // Step 2: Get current timestamp for TTL filtering
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // Step 3: Get expired members from TTL sorted set (score <= now).
        RedisValue[] expiredMembers;
        int ttlCacheOutcome = 0; // 0 none, 1 recovered-empty
        try
        {
            // Score 0 as the lower bound covers every stored expiry, since scores are never
            // negative Unix milliseconds.
            expiredMembers = await _db.SortedSetRangeByScoreAsync(ttlKey, 0, nowMs);
        }
        catch (RedisServerException ex) when (ex.Message.Contains("WRONGTYPE"))
        {
            // Existing Redis key has wrong type — delete and fall back to no expired set.
            ttlCacheOutcome = 1;
            expiredMembers = Array.Empty<RedisValue>();
        }

        if (ttlCacheOutcome == 1)
        {
            _logger.LogWarning(
                "WRONGTYPE error on cache TTL key {Key}, deleting corrupted key",
                ttlKey);
            // Only the corrupt TTL key is dropped; the hash entries are still returned, all
            // treated as unexpired.
            await _db.KeyDeleteAsync(ttlKey);
        }

        // Step 4: Filter expired entries from results
        var expiredSet = new HashSet<string>(StringComparer.Ordinal);
        foreach (var member in expiredMembers)
        {
            if (!member.IsNullOrEmpty)
            {
                expiredSet.Add(member.ToString());
            }
        }

        // Step 5: Build filtered result dictionary
        var result = new Dictionary<string, string>(entries.Length);
        foreach (var entry in entries)
        {
            var objectKey = entry.Name.ToString();
            if (!expiredSet.Contains(objectKey))
            {
                result[objectKey] = entry.Value.ToString();
            }
        }

        // Step 6: Clean up expired entries (fire-and-forget)
        if (expiredSet.Count > 0)
        {
            // The cleanup is not awaited, so its failures are only logged and the returned
            // snapshot never waits on it; the ct is not passed along.
            _ = CleanupExpiredAsync(hashKey, ttlKey, expiredMembers, nowMs);
        }

        return result;
    }

    public async Task RemoveAsync(string focusKey, string objectKey, CancellationToken ct = default)
    {
        var hashKey = GetHashKey(focusKey);
        var ttlKey = GetTtlKey(focusKey);

        // Both the field and its expiry score are removed, so a later SetAsync without a ttl does
        // not inherit the old expiry.
        var batch = _db.CreateBatch();
        var removeTask = batch.HashDeleteAsync(hashKey, objectKey);
        var removeTtlTask = batch.SortedSetRemoveAsync(ttlKey, objectKey);

        batch.Execute();

        await removeTask;
        await removeTtlTask;

        _logger.LogDebug("Removed cache object '{ObjectKey}' from focus {FocusKey}", objectKey, focusKey);
    }

    public async Task PurgeAsync(string focusKey, CancellationToken ct = default)
    {
        var hashKey = GetHashKey(focusKey);
        var ttlKey = GetTtlKey(focusKey);

        var batch = _db.CreateBatch();
        var deleteCache = batch.KeyDeleteAsync(hashKey);
        var deleteTtl = batch.KeyDeleteAsync(ttlKey);

        batch.Execute();

        await deleteCache;
        await deleteTtl;

        _logger.LogDebug("Purged all cache objects for focus {FocusKey}", focusKey);
    }

    /// <summary>
    /// Opportunistic cleanup of expired cache entries (fire-and-forget).
    /// Batches all deletes for performance.
    /// </summary>
    private async Task CleanupExpiredAsync(
        RedisKey hashKey,
        RedisKey ttlKey,
        RedisValue[] expiredMembers,
        double nowMs)
    {
        try
        {
            var batch = _db.CreateBatch();
            // Two commands are queued per expired member plus one range removal, so capacity is
            // sized as twice the member count.
            var tasks = new List<Task>(expiredMembers.Length * 2);

            foreach (var member in expiredMembers)
            {
                tasks.Add(batch.HashDeleteAsync(hashKey, member.ToString()));
                tasks.Add(batch.SortedSetRemoveAsync(ttlKey, member));
            }

            // Also remove any entries up to the cutoff
            tasks.Add(batch.SortedSetRemoveRangeByScoreAsync(ttlKey, 0, nowMs));

            batch.Execute();
            await Task.WhenAll(tasks);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to clean up expired cache entries for hash {HashKey}", hashKey);
        }
    }

    private static string GetHashKey(string focusKey) => FocusKeys.Cache(focusKey);

    private static string GetTtlKey(string focusKey) => FocusKeys.CacheTtl(focusKey);
}
