/*
 * Stores cache entries in Redis through a connection supplied from outside. Each operation turns
 * the caller's key into a namespaced key via BuildKey, stores values as camel-case JSON strings,
 * and targets the database set in the options. Every Redis call catches its own exceptions and
 * logs them. On failure, reads return default, writes and deletes do nothing, and increments
 * return 0, so callers cannot tell a miss from an outage. Pattern removal walks each primary
 * endpoint to list matching keys, then deletes them grouped by hash slot.
 */
using ValraVan.Ambient.DataSource;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using StackExchange.Redis;
using System.Text.Json;

namespace ValraVan.Ambient.Redis;

/// <summary>
/// Redis-based ICacheStorageBackend implementation.
/// Uses System.Text.Json for serialization.
/// </summary>
public class RedisCacheBackend : ICacheStorageBackend
{
    private readonly IConnectionMultiplexer _redis;
    /// <summary>
    /// Value is read once in the constructor, and this instance keeps that object for its whole
    /// lifetime.
    /// </summary>
    private readonly RedisCacheOptions _options;
    private readonly ILogger<RedisCacheBackend> _logger;
    /// <summary>
    /// Camel-case naming shapes the stored JSON, so any other reader of these entries must use the
    /// same policy to map properties back.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions;
    /// <summary>
    /// DisposeAsync sets this flag, and no other method checks it.
    /// </summary>
    private bool _disposed;

    public RedisCacheBackend(
        IConnectionMultiplexer redis,
        IOptions<RedisCacheOptions> options,
        ILogger<RedisCacheBackend> logger)
    {
        _redis = redis ?? throw new ArgumentNullException(nameof(redis));
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false
        };
    }

    /// <summary>
    /// These four flags tell callers that Redis here is a plain key-value cache, with no
    /// transactions, event sourcing or outbox.
    /// </summary>
    public string BackendId => "redis";
    public bool SupportsTransactions => false;
    public bool SupportsEventSourcing => false;
    public bool SupportsOutbox => false;

    public async Task<bool> IsHealthyAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var db = _redis.GetDatabase(_options.Database);
            var latency = await db.PingAsync().ConfigureAwait(false);
            // Healthy means the ping returned within SyncTimeoutMs. With the default of 1000, a
            // 1200 ms round trip reports unhealthy even though Redis answered.
            return latency.TotalMilliseconds < _options.SyncTimeoutMs;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Redis health check failed");
            return false;
        }
    }

    public async ValueTask<T?> GetAsync<T>(string key, CancellationToken cancellationToken = default)
    {
        try
        {
            var db = _redis.GetDatabase(_options.Database);
            var fullKey = BuildKey(key);
            var value = await db.StringGetAsync(fullKey).ConfigureAwait(false);
            
            // IsNullOrEmpty is true for a missing key and for a key holding an empty string, so
            // both count as a miss.
            if (value.IsNullOrEmpty)
            {
                _logger.LogDebug("Cache miss: {Key}", fullKey);
                return default;
            }

            _logger.LogDebug("Cache hit: {Key}", fullKey);
            // A stored JSON null also yields default, and malformed JSON throws into the catch
            // below, which returns default as well.
            return JsonSerializer.Deserialize<T>(value.ToString(), _jsonOptions);
        }
        catch (Exception ex)
        {
            // The log shows the caller's key before prefixing, unlike the debug lines above.
            _logger.LogError(ex, "Redis GET failed for key {Key}", key);
            return default;
        }
    }

    public async ValueTask SetAsync<T>(string key, T value, TimeSpan ttl, CancellationToken cancellationToken = default)
    {
        try
        {
            var db = _redis.GetDatabase(_options.Database);
            var fullKey = BuildKey(key);
            var json = JsonSerializer.Serialize(value, _jsonOptions);
            
            // Any existing value at the key is overwritten, and the entry expires after ttl.
            await db.StringSetAsync(fullKey, json, ttl).ConfigureAwait(false);
            _logger.LogDebug("Cache set: {Key}, TTL={TtlSeconds}s", fullKey, ttl.TotalSeconds);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Redis SET failed for key {Key}", key);
        }
    }

    public async ValueTask RemoveAsync(string key, CancellationToken cancellationToken = default)
    {
        try
        {
            var db = _redis.GetDatabase(_options.Database);
            var fullKey = BuildKey(key);
            await db.KeyDeleteAsync(fullKey).ConfigureAwait(false);
            _logger.LogDebug("Cache removed: {Key}", fullKey);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Redis DELETE failed for key {Key}", key);
        }
    }

    /// <summary>
    /// The pattern is prefixed like a key, so wildcards only match inside this instance's
    /// namespace. For example, "user:*" becomes "ambient:user:*". Keys are listed per primary
    /// endpoint and deleted through the database, one delete per hash slot.
    /// </summary>
    public async ValueTask RemoveByPatternAsync(string pattern, CancellationToken cancellationToken = default)
    {
        try
        {
            // With InstanceName "app" and KeyPrefix "ambient", the pattern "user:*" becomes
            // "app:ambient:user:*".
            var fullPattern = BuildKey(pattern);
            var endpoints = _redis.GetEndPoints();
            if (endpoints.Length == 0)
            {
                _logger.LogWarning("No Redis endpoints available for pattern deletion");
                return;
            }

            int deletedCount = 0;
            foreach (var endpoint in endpoints)
            {
                var server = _redis.GetServer(endpoint);
                if (server.IsReplica)
                    continue; // Skip replicas for write operations
                
                // The enumeration is lazy and pages through the server 1000 keys per request. It
                // is consumed by the grouping below.
                var keys = server.Keys(_options.Database, fullPattern, pageSize: 1000);
                // All matching keys from this server are gathered in memory before one multi-key
                // delete per hash slot. A large match means large arrays and large commands.
                foreach (var slotGroup in keys.GroupBy(k => _redis.HashSlot(k)))
                {
                    var keyArray = slotGroup.ToArray();
                    if (keyArray.Length > 0)
                    {
                        await _redis.GetDatabase(_options.Database).KeyDeleteAsync(keyArray).ConfigureAwait(false);
                        // This counts keys sent for deletion, not the number the server reports as
                        // deleted, which is discarded.
                        deletedCount += keyArray.Length;
                    }
                }
            }

            _logger.LogDebug("Cache pattern removed: {Pattern}, deleted {Count} keys", fullPattern, deletedCount);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Redis pattern DELETE failed for pattern {Pattern}", pattern);
        }
    }

    public async ValueTask<Dictionary<string, T?>> GetManyAsync<T>(IEnumerable<string> keys, CancellationToken cancellationToken = default)
    {
        // The keys are materialized once, so the input is enumerated a single time and index i
        // lines up with values[i] from the multi-get.
        var keyList = keys.ToList();
        // Duplicate input keys collapse into one entry, so the result can hold fewer entries than
        // were requested.
        var result = new Dictionary<string, T?>(keyList.Count);
        
        try
        {
            var db = _redis.GetDatabase(_options.Database);
            // A single multi-key GET returns values in the same order as redisKeys.
            var redisKeys = keyList.Select(k => (RedisKey)BuildKey(k)).ToArray();
            var values = await db.StringGetAsync(redisKeys).ConfigureAwait(false);
            
            for (int i = 0; i < keyList.Count; i++)
            {
                var originalKey = keyList[i];
                var value = values[i];
                
                if (value.IsNullOrEmpty)
                {
                    result[originalKey] = default;
                }
                else
                {
                    result[originalKey] = JsonSerializer.Deserialize<T>(value.ToString(), _jsonOptions);
                }
            }
        }
        catch (Exception ex)
        {
            // One failure, including a bad JSON value, resets every key to default, even those
            // already filled.
            _logger.LogError(ex, "Redis MGET failed");
            // Fallback: return all defaults
            foreach (var key in keyList)
                result[key] = default;
        }
        
        return result;
    }

    public async ValueTask SetManyAsync<T>(Dictionary<string, T?> items, TimeSpan ttl, CancellationToken cancellationToken = default)
    {
        // An empty dictionary returns early, before any batch is created.
        if (items.Count == 0) return;
        
        try
        {
            var db = _redis.GetDatabase(_options.Database);
            // Commands queue in the batch and are sent only by Execute. Their tasks must be
            // collected first and awaited after Execute, or the awaits would never complete.
            var batch = db.CreateBatch();
            var tasks = new List<Task>();
            
            foreach (var (key, value) in items)
            {
                var fullKey = BuildKey(key);
                var json = JsonSerializer.Serialize(value, _jsonOptions);
                tasks.Add(batch.StringSetAsync(fullKey, json, ttl));
            }
            
            batch.Execute();
            // The batch is not atomic. If one set fails, others may already be stored, and the
            // catch only logs.
            await Task.WhenAll(tasks).ConfigureAwait(false);
            _logger.LogDebug("Cache batch set: {Count} keys, TTL={TtlSeconds}s", items.Count, ttl.TotalSeconds);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Redis batch SET failed");
        }
    }

    public async ValueTask<long> IncrementAsync(string key, long delta = 1, CancellationToken cancellationToken = default)
    {
        try
        {
            var db = _redis.GetDatabase(_options.Database);
            var fullKey = BuildKey(key);
            // A missing key starts at 0, so the first call with delta 5 returns 5. A non-integer
            // value makes the server error, and the catch then returns 0.
            return await db.StringIncrementAsync(fullKey, delta).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Redis INCR failed for key {Key}", key);
            // A real counter can also be 0, for example 1 incremented by -1, so 0 alone does not
            // signal failure.
            return 0;
        }
    }

    /// <summary>
    /// With KeyPrefix "ambient", key "user:1" becomes "ambient:user:1". Adding InstanceName "app"
    /// gives "app:ambient:user:1", and an empty KeyPrefix gives ":user:1".
    /// </summary>
    private string BuildKey(string key)
    {
        var prefix = _options.KeyPrefix;
        if (!string.IsNullOrEmpty(_options.InstanceName))
        {
            prefix = $"{_options.InstanceName}:{prefix}";
        }
        return $"{prefix}:{key}";
    }

    /// <summary>
    /// Only the flag changes here. The connection multiplexer is not closed by this method.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (!_disposed)
        {
            _disposed = true;
            await Task.CompletedTask.ConfigureAwait(false);
        }
        GC.SuppressFinalize(this);
    }
}
