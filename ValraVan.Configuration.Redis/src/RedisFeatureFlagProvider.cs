/*
 * Stores feature flags as Redis strings under prefixed keys, reads them back as booleans or
 * JSON-deserialized objects, and forwards changes to in-process callbacks registered per bare flag
 * key. SetValueAsync and DeleteAsync notify those callbacks directly. When the connection-string
 * constructor runs with change notifications enabled, a keyspace subscription also notifies them,
 * with a null value, for changes made by any client. The callback dictionary is guarded by
 * _subscriberLock, and callbacks run outside that lock. Most read failures fall back to the
 * configured DefaultValue or the caller's default instead of throwing.
 */
using System.Text.Json;
using ValraVan.Configuration.Abstractions;
using StackExchange.Redis;

namespace ValraVan.Configuration.Redis
{
    /// <summary>
    /// Redis-based feature flag provider with support for:
    /// - Distributed feature toggles
    /// - Real-time updates via Redis Pub/Sub
    /// - Tenant/user-specific features
    /// - TTL-based expiration
    /// </summary>
    public class RedisFeatureFlagProvider : IFeatureFlagProvider
    {
        private readonly IConnectionMultiplexer _redis;
        private readonly RedisOptions _options;
        /// <summary>
        /// True only when this instance created the multiplexer, so Dispose never closes a
        /// connection passed in by the caller.
        /// </summary>
        private readonly bool _ownsConnection;
        private bool _disposed;

        // Pub/Sub for change notifications
        private readonly Dictionary<string, List<Action<string, object?>>> _subscribers = new();
        /// <summary>
        /// Guards every read and write of _subscribers, including the unsubscribe closures, which
        /// run on whatever thread disposes a handle.
        /// </summary>
        private readonly object _subscriberLock = new();

        /// <summary>
        /// Only this constructor sets up the keyspace subscription, because the injected-connection
        /// constructor below never subscribes.
        /// </summary>
        public RedisFeatureFlagProvider(RedisOptions options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _options.Validate();

            var configOptions = ConfigurationOptions.Parse(_options.ConnectionString);
            configOptions.AbortOnConnectFail = false;
            configOptions.ConnectRetry = _options.ConnectRetry;
            configOptions.ConnectTimeout = (int)_options.ConnectTimeout.TotalMilliseconds;
            configOptions.SyncTimeout = (int)_options.SyncTimeout.TotalMilliseconds;

            _redis = ConnectionMultiplexer.Connect(configOptions);
            _ownsConnection = true;

            // Set up pub/sub for change notifications
            if (_options.EnableChangeNotifications)
            {
                try
                {
                    var subscriber = _redis.GetSubscriber();
                    // Redis publishes keyspace events only when the server's
                    // notify-keyspace-events setting enables them; otherwise this pattern receives
                    // nothing and no error is raised.
                    subscriber.Subscribe(
                        RedisChannel.Pattern($"__keyspace@{_options.Database}__:{_options.KeyPrefix}:*"),
                        (channel, value) =>
                        {
                            // Handle keyspace notifications
                            var channelName = channel.ToString();
                            // The whole remainder after the keyspace and key prefix is kept, so a
                            // flag key that itself contains colons stays intact.
                            var channelPrefix = $"__keyspace@{_options.Database}__:{_options.KeyPrefix}:";
                            // For example, with database 0 and prefix "App", the channel
                            // "__keyspace@0__:App:orders:v2" yields the flag key "orders:v2".
                            if (channelName.StartsWith(channelPrefix, StringComparison.Ordinal))
                            {
                                // Subscribers are registered with the bare flag key.
                                var flagKey = channelName.Substring(channelPrefix.Length);
                                // The event carries only the operation name, so subscribers get
                                // null rather than the new value and must read it back themselves.
                                NotifySubscribers(flagKey, null);
                            }
                        });
                }
                catch
                {
                    // Ignore subscription errors - Redis may not support keyspace notifications
                }
            }
        }

        public RedisFeatureFlagProvider(
            IConnectionMultiplexer redis,
            RedisOptions options)
        {
            _redis = redis ?? throw new ArgumentNullException(nameof(redis));
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _options.Validate();
            _ownsConnection = false;
        }

        /// <summary>
        /// A missing key yields DefaultValue. "True" or "false" parse case-insensitively.
        /// {"enabled":true} yields true. Anything else, such as "yes" or a non-boolean "enabled",
        /// yields false rather than DefaultValue.
        /// </summary>
        public async Task<bool> IsEnabledAsync(string featureKey, CancellationToken cancellationToken = default)
        {
            var db = _redis.GetDatabase(_options.Database);
            var key = BuildKey(featureKey);

            try
            {
                var value = await db.StringGetAsync(key).ConfigureAwait(false);

                if (!value.HasValue)
                    return _options.DefaultValue;

                // Try to parse as boolean first, then as JSON
                if (bool.TryParse(value, out var boolResult))
                    return boolResult;

                // Try to parse as JSON object with "enabled" field
                try
                {
                    // GetBoolean throws on a non-boolean property, and the catch below turns that
                    // into the false result.
                    using var doc = JsonDocument.Parse(value.ToString()!);
                    if (doc.RootElement.TryGetProperty("enabled", out var enabledProp))
                        return enabledProp.GetBoolean();
                }
                catch
                {
                    // Invalid JSON, fall through
                }

                return false;
            }
            catch (RedisConnectionException)
            {
                // Connection loss and every other failure both map to DefaultValue, so a store
                // outage looks the same as an unset flag.
                return _options.DefaultValue;
            }
            catch (Exception)
            {
                return _options.DefaultValue;
            }
        }

        /// <summary>
        /// Precedence is tenant override, then user override, then the global key. An override
        /// counts only if it parses as a boolean, so a JSON value under "App:tenant:t1:beta" is
        /// skipped and the lookup falls through.
        /// </summary>
        public async Task<bool> IsEnabledAsync(string featureKey, IFeatureContext context, CancellationToken cancellationToken = default)
        {
            // Check for tenant-specific override first
            if (!string.IsNullOrEmpty(context.TenantId))
            {
                var tenantKey = BuildKey($"tenant:{context.TenantId}:{featureKey}");
                var tenantValue = await _redis.GetDatabase(_options.Database).StringGetAsync(tenantKey).ConfigureAwait(false);

                if (tenantValue.HasValue && bool.TryParse(tenantValue, out var tenantResult))
                    return tenantResult;
            }

            if (!string.IsNullOrEmpty(context.UserId))
            {
                var userKey = BuildKey($"user:{context.UserId}:{featureKey}");
                var userValue = await _redis.GetDatabase(_options.Database).StringGetAsync(userKey).ConfigureAwait(false);

                if (userValue.HasValue && bool.TryParse(userValue, out var userResult))
                    return userResult;
            }

            // Fall back to global feature flag
            return await IsEnabledAsync(featureKey, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Any failure, including malformed JSON, returns defaultValue, so callers cannot tell a
        /// missing key from an unreadable one.
        /// </summary>
        public async Task<T?> GetValueAsync<T>(string featureKey, T? defaultValue = null, CancellationToken cancellationToken = default) where T : class
        {
            var db = _redis.GetDatabase(_options.Database);
            var key = BuildKey(featureKey);

            try
            {
                var value = await db.StringGetAsync(key).ConfigureAwait(false);

                if (!value.HasValue)
                    return defaultValue;

                // Strings bypass JSON so values written raw by SetValueAsync come back unchanged
                // instead of failing to parse as JSON.
                if (typeof(T) == typeof(string))
                {
                    return (T)(object)value.ToString();
                }

                // Try to deserialize JSON
                return JsonSerializer.Deserialize<T>(value.ToString()!);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public async Task SetValueAsync<T>(string featureKey, T value, CancellationToken cancellationToken = default) where T : class
        {
            var db = _redis.GetDatabase(_options.Database);
            var key = BuildKey(featureKey);

            // Strings are stored as-is and other objects as JSON, which matches the branch in
            // GetValueAsync.
            string serialized = value is string str
                ? str
                : JsonSerializer.Serialize(value);

            // Without DefaultExpiry the key never expires; with it, every write resets the expiry.
            if (_options.DefaultExpiry.HasValue)
            {
                await db.StringSetAsync(key, serialized, _options.DefaultExpiry.Value).ConfigureAwait(false);
            }
            else
            {
                await db.StringSetAsync(key, serialized).ConfigureAwait(false);
            }

            // Notify subscribers
            NotifySubscribers(featureKey, value);
        }

        /// <summary>
        /// Subscribers are notified only when a key was actually removed, so deleting an absent
        /// flag is silent.
        /// </summary>
        public async Task<bool> DeleteAsync(string key, CancellationToken cancellationToken = default)
        {
            var db = _redis.GetDatabase(_options.Database);
            var redisKey = BuildKey(key);
            var result = await db.KeyDeleteAsync(redisKey).ConfigureAwait(false);

            if (result)
            {
                NotifySubscribers(key, null);
            }

            return result;
        }

        /// <summary>
        /// Each call adds the delegate again, so registering the same callback twice makes it run
        /// twice per change.
        /// </summary>
        public IDisposable Subscribe(string featureKey, Action<string, object?> onChange)
        {
            lock (_subscriberLock)
            {
                if (!_subscribers.TryGetValue(featureKey, out var subscribers))
                {
                    subscribers = new List<Action<string, object?>>();
                    _subscribers[featureKey] = subscribers;
                }

                subscribers.Add(onChange);

                // Disposing the handle removes one matching delegate. If the handle is disposed
                // after the provider, the dictionary is already empty and nothing happens.
                return new SubscriptionHandle(() =>
                {
                    lock (_subscriberLock)
                    {
                        if (_subscribers.TryGetValue(featureKey, out var subs))
                        {
                            subs.Remove(onChange);
                            // Dropping empty lists keeps the dictionary from growing with keys
                            // that no longer have callbacks.
                            if (_subscribers[featureKey].Count == 0)
                            {
                                _subscribers.Remove(featureKey);
                            }
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Callbacks run synchronously on the caller's thread, for example inside SetValueAsync or
        /// the pub/sub handler.
        /// </summary>
        private void NotifySubscribers(string key, object? value)
        {
            List<Action<string, object?>>? subscribers = null;
            lock (_subscriberLock)
            {
                if (_subscribers.TryGetValue(key, out var subs))
                {
                    // The copy lets callbacks subscribe or dispose handles without changing the
                    // list being enumerated, and lets them run without holding the lock.
                    subscribers = new List<Action<string, object?>>(subs);
                }
            }

            if (subscribers != null)
            {
                foreach (var subscriber in subscribers)
                {
                    // Each callback is isolated, so one that throws does not stop the later ones
                    // or fail the write that triggered it.
                    try
                    {
                        subscriber(key, value);
                    }
                    catch
                    {
                        // Ignore subscriber errors
                    }
                }
            }
        }

        /// <summary>
        /// For example, "orders" becomes "App:orders" with prefix "App", and stays "orders" with an
        /// empty prefix.
        /// </summary>
        private string BuildKey(string key)
        {
            if (string.IsNullOrEmpty(_options.KeyPrefix))
                return key;
            return $"{_options.KeyPrefix}:{key}";
        }

        /// <summary>
        /// Clearing first means notifications that arrive during shutdown find no callbacks to run.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                lock (_subscriberLock)
                {
                    _subscribers.Clear();
                }

                if (_ownsConnection)
                {
                    _redis.Dispose();
                }
                _disposed = true;
            }
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Wraps the unsubscribe closure so Subscribe can return a plain IDisposable.
        /// </summary>
        private sealed class SubscriptionHandle : IDisposable
        {
            private readonly Action _unsubscribe;

            public SubscriptionHandle(Action unsubscribe)
            {
                _unsubscribe = unsubscribe;
            }

            public void Dispose()
            {
                _unsubscribe();
            }
        }
    }
}
