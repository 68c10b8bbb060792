/*
 * Carries out reads, writes, deletes and listings against one Redis database chosen by the
 * options, and turns caller keys into prefixed Redis keys through the key helper. Single values go
 * through the JSON serializer, which stores and returns strings as they are, while the bulk
 * methods move raw strings. Each write, and each delete that removes a key, is followed by a
 * direct call into the shared subscription registry, made only after Redis has completed the
 * command.
 */
using ValraVan.Configuration.Abstractions;
using StackExchange.Redis;

namespace ValraVan.Configuration.Redis;

/// <summary>
///     Core configuration CRUD operations using Redis StringGet/StringSet.
/// </summary>
internal sealed class RedisConfigurationOperations
{
    private readonly IConnectionMultiplexer _redis;
    private readonly RedisConfigurationStoreOptions _options;
    private readonly RedisConfigurationKeyHelper _keyHelper;
    private readonly ConfigurationSubscriptionRegistry _registry;

    public RedisConfigurationOperations(
        IConnectionMultiplexer redis,
        RedisConfigurationStoreOptions options,
        RedisConfigurationKeyHelper keyHelper,
        ConfigurationSubscriptionRegistry registry)
    {
        _redis = redis;
        _options = options;
        _keyHelper = keyHelper;
        _registry = registry;
    }

    public async Task<T?> GetAsync<T>(string key, T? defaultValue = default, CancellationToken cancellationToken = default)
    {
        // Validation throws ArgumentException before any Redis call and outside the try, so a bad
        // key is never turned into the default value.
        _keyHelper.ValidateKey(key);

        var db = _redis.GetDatabase(_options.Database);
        var redisKey = _keyHelper.BuildKey(key);

        try
        {
            var value = await db.StringGetAsync(redisKey).ConfigureAwait(false);

            if (!value.HasValue)
            {
                return defaultValue;
            }

            // A JSON error from a value that does not fit T propagates; only the connection
            // failures caught below fall back to the default.
            return ConfigurationValueSerializer.Deserialize<T>(value!);
        }
        catch (RedisConnectionException)
        {
            // Fail-soft: return default value on connection errors
            return defaultValue;
        }
    }

    /// <summary>
    /// Subscribers receive Created for new keys and for overwritten keys alike, with the serialized
    /// text as the value. If the Redis call throws, no notification is sent.
    /// </summary>
    public async Task SetAsync<T>(string key, T value, TimeSpan? expiry = null, CancellationToken cancellationToken = default)
    {
        _keyHelper.ValidateKey(key);

        var db = _redis.GetDatabase(_options.Database);
        var redisKey = _keyHelper.BuildKey(key);
        // Serializing first means a value that cannot be serialized throws before anything is
        // written.
        var serializedValue = ConfigurationValueSerializer.Serialize(value);

        // An explicit expiry takes precedence over DefaultExpiry. When both are null, the key is
        // written with no TTL.
        var ttl = expiry ?? _options.DefaultExpiry;

        if (ttl.HasValue)
        {
            await db.StringSetAsync(redisKey, serializedValue, ttl.Value).ConfigureAwait(false);
        }
        else
        {
            await db.StringSetAsync(redisKey, serializedValue).ConfigureAwait(false);
        }

        // Notify subscribers
        _registry.Notify(key, serializedValue, ConfigurationChangeType.Created);
    }

    public async Task<bool> DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        _keyHelper.ValidateKey(key);

        var db = _redis.GetDatabase(_options.Database);
        var redisKey = _keyHelper.BuildKey(key);

        var deleted = await db.KeyDeleteAsync(redisKey).ConfigureAwait(false);

        // KeyDeleteAsync returns false when the key was absent, so deleting a missing key notifies
        // no one.
        if (deleted)
        {
            // Notify subscribers
            _registry.Notify(key, null, ConfigurationChangeType.Deleted);
        }

        return deleted;
    }

    public async Task<bool> ExistsAsync(string key, CancellationToken cancellationToken = default)
    {
        _keyHelper.ValidateKey(key);

        var db = _redis.GetDatabase(_options.Database);
        var redisKey = _keyHelper.BuildKey(key);

        return await db.KeyExistsAsync(redisKey).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<string>> ListKeysAsync(string? prefix, CancellationToken cancellationToken = default)
    {
        var db = _redis.GetDatabase(_options.Database);
        List<string> keys = [];

        // With KeyPrefix "config", prefix "app" gives the glob "config:app*", and a null prefix
        // gives "config:*".
        var pattern = _keyHelper.BuildKey((prefix ?? string.Empty) + "*");

        // Get the server for the configured database
        var endpoints = _redis.GetEndPoints();
        if (endpoints.Length == 0)
        {
            return keys;
        }

        // Only the first endpoint is scanned, so the result reflects the keys that server holds.
        var server = _redis.GetServer(endpoints.First());

        // Strip the key prefix from each matched key
        await foreach (var redisKey in server.KeysAsync(_options.Database, pattern))
        {
            // Keys come back with the store prefix removed, which is the form GetAsync and
            // BuildKey expect.
            keys.Add(_keyHelper.StripPrefix(redisKey!));
        }

        return keys;
    }

    public async Task<IReadOnlyDictionary<string, string>> GetAllAsync(string? prefix, CancellationToken cancellationToken = default)
    {
        var keys = await ListKeysAsync(prefix, cancellationToken).ConfigureAwait(false);
        var result = new Dictionary<string, string>();

        if (keys.Count == 0)
        {
            return result;
        }

        var db = _redis.GetDatabase(_options.Database);
        var redisKeys = keys.Select(k => (RedisKey)_keyHelper.BuildKey(k)).ToArray();
        // The multi-key read returns values in the same order as the keys, and the index loop
        // below relies on that order.
        var values = await db.StringGetAsync(redisKeys).ConfigureAwait(false);

        for (var i = 0; i < keys.Count; i++)
        {
            // A key deleted or expired between listing and reading comes back without a value and
            // is left out of the result.
            if (values[i].HasValue)
            {
                result[keys[i]] = values[i]!;
            }
        }

        return result;
    }

    public async Task SetManyAsync(IReadOnlyDictionary<string, string> values, TimeSpan? expiry = null, CancellationToken cancellationToken = default)
    {
        if (values == null || values.Count == 0)
        {
            return;
        }

        // Validate all keys first
        foreach (var key in values.Keys)
        {
            // Every key is checked before the batch is built, so a single invalid key means
            // nothing is written.
            _keyHelper.ValidateKey(key);
        }

        // Use batch for efficiency
        var db = _redis.GetDatabase(_options.Database);
        var batch = db.CreateBatch();
        var ttl = expiry ?? _options.DefaultExpiry;

        List<Task> batchTasks = [];

        foreach (var (key, value) in values)
        {
            var redisKey = _keyHelper.BuildKey(key);

            if (ttl.HasValue)
            {
                batchTasks.Add(batch.StringSetAsync(redisKey, value, ttl.Value));
            }
            else
            {
                batchTasks.Add(batch.StringSetAsync(redisKey, value));
            }
        }

        // Commands queued on a batch are held until Execute sends them together, so awaiting the
        // tasks before this call would wait on commands never sent.
        batch.Execute();
        await Task.WhenAll(batchTasks).ConfigureAwait(false);

        // Notify subscribers for all changes
        foreach (var (key, value) in values)
        {
            // Notifications go out only after every set in the batch has completed. The values are
            // passed as given, not serialized.
            _registry.Notify(key, value, ConfigurationChangeType.Created);
        }
    }
}
