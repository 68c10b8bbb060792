/*
 * Exposes the configuration store interface by handing every read, write and subscription call to
 * the operations object and the subscription registry, which share one connection and one options
 * instance. Construction either opens and owns a new multiplexer or borrows one supplied by the
 * caller, and Dispose releases only what the store owns. When change notifications are enabled,
 * the store also subscribes to Redis keyspace events for prefixed keys and feeds them into the
 * same registry that local writes notify.
 */
using System.Text.Json;
using System.Threading;

using ValraVan.Configuration.Abstractions;

using StackExchange.Redis;

namespace ValraVan.Configuration.Redis;

/// <summary>
///     Redis-based configuration store providing distributed configuration storage with change notifications.
/// </summary>
public class RedisConfigurationStore : IConfigurationStore
{
    private readonly IConnectionMultiplexer _redis;
    private readonly RedisConfigurationStoreOptions _options;
    private readonly RedisConfigurationKeyHelper _keyHelper;
    private readonly ConfigurationSubscriptionRegistry _registry;
    private readonly RedisConfigurationOperations _operations;
    /// <summary>
    /// True only when the store created the multiplexer; Dispose leaves a borrowed connection open.
    /// </summary>
    private readonly bool _ownsConnection;
    /// <summary>
    /// Kept so Dispose can unsubscribe exactly this handler. It stays null when notifications are
    /// disabled.
    /// </summary>
    private Action<RedisChannel, RedisValue>? _changeHandler;
    private RedisChannel _notificationChannel;
    private bool _disposed;

    /// <summary>
    ///     Creates a new Redis configuration store with the specified options.
    /// </summary>
    /// <param name="options">Configuration options</param>
    public RedisConfigurationStore(RedisConfigurationStoreOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        // Options are validated before connecting, so bad values throw ArgumentException without
        // opening a connection.
        _options.Validate();

        // Create connection from options
        var connectionOptions = ConfigurationOptions.Parse(_options.ConnectionString);
        // With AbortOnConnectFail off, Connect returns even when the server is unreachable and the
        // multiplexer keeps retrying. Later calls may then hit connection errors that the
        // constructor did not raise.
        connectionOptions.AbortOnConnectFail = false;
        connectionOptions.ConnectRetry = _options.ConnectRetry;
        // TimeSpan values are passed as whole milliseconds, so 5 seconds becomes 5000.
        connectionOptions.ConnectTimeout = (int)_options.ConnectTimeout.TotalMilliseconds;
        connectionOptions.SyncTimeout = (int)_options.SyncTimeout.TotalMilliseconds;

        _redis = ConnectionMultiplexer.Connect(connectionOptions);
        _ownsConnection = true;

        _keyHelper = new RedisConfigurationKeyHelper(_options);
        _registry = new ConfigurationSubscriptionRegistry();
        _operations = new RedisConfigurationOperations(_redis, _options, _keyHelper, _registry);

        SetupChangeNotifications();
    }

    /// <summary>
    ///     Creates a new Redis configuration store using an existing connection multiplexer.
    /// </summary>
    /// <param name="redis">Existing Redis connection</param>
    /// <param name="options">Configuration options</param>
    public RedisConfigurationStore(IConnectionMultiplexer redis, RedisConfigurationStoreOptions options)
    {
        _redis = redis ?? throw new ArgumentNullException(nameof(redis));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _options.Validate();
        _ownsConnection = false;

        _keyHelper = new RedisConfigurationKeyHelper(_options);
        _registry = new ConfigurationSubscriptionRegistry();
        _operations = new RedisConfigurationOperations(_redis, _options, _keyHelper, _registry);

        SetupChangeNotifications();
    }

    private void SetupChangeNotifications()
    {
        if (!_options.EnableChangeNotifications)
        {
            return;
        }

        var subscriber = _redis.GetSubscriber();
        // For database 0 and prefix "config", this is "__keyspace@0__:config:*". Redis publishes
        // these events only when the server's keyspace notification setting enables them;
        // otherwise the handler is never called.
        var notificationKey = $"__keyspace@{_options.Database}__:{_keyHelper.BuildKey("*")}";

        _notificationChannel = RedisChannel.Pattern(notificationKey);
        _changeHandler =
            (channel, value) =>
            {
                var channelStr = channel.ToString();
                // Skips past the "__keyspace@N__:" part. For "__keyspace@0__:config:feature", the
                // first ':' after '@' is at index 14, so the key text starts at 15, and stripping
                // the prefix gives "feature".
                var operationStart = channelStr.IndexOf(':', channelStr.IndexOf('@')) + 1;
                var fullKey = channelStr[operationStart..];
                var key = _keyHelper.StripPrefix(fullKey);
                // The message body is the command name. Anything other than set, del and expired,
                // such as expire or rename events, is reported as Created.
                var changeType = value.ToString() switch
                {
                    "set" => ConfigurationChangeType.Created,
                    "del" => ConfigurationChangeType.Deleted,
                    "expired" => ConfigurationChangeType.Expired,
                    _ => ConfigurationChangeType.Created
                };

                // Keyspace messages carry no value, so subscribers get null here and must read the
                // key to see its content. A write made through this store can also be reported by
                // the direct call in the operations class.
                _registry.Notify(key, null, changeType);
            };
        subscriber.Subscribe(_notificationChannel, _changeHandler);
    }

    #region IConfigurationReader

    /// <inheritdoc />
    public Task<T?> GetAsync<T>(string key, T? defaultValue = default, CancellationToken cancellationToken = default)
        => _operations.GetAsync<T>(key, defaultValue, cancellationToken);

    #endregion

    #region IConfigurationWriter

    /// <inheritdoc />
    public Task SetAsync<T>(string key, T value, TimeSpan? expiry = null, CancellationToken cancellationToken = default)
        => _operations.SetAsync(key, value, expiry, cancellationToken);

    /// <inheritdoc />
    public Task<bool> DeleteAsync(string key, CancellationToken cancellationToken = default)
        => _operations.DeleteAsync(key, cancellationToken);

    /// <inheritdoc />
    public Task<bool> ExistsAsync(string key, CancellationToken cancellationToken = default)
        => _operations.ExistsAsync(key, cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<string>> ListKeysAsync(string? prefix, CancellationToken cancellationToken = default)
        => _operations.ListKeysAsync(prefix, cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyDictionary<string, string>> GetAllAsync(string? prefix, CancellationToken cancellationToken = default)
        => _operations.GetAllAsync(prefix, cancellationToken);

    /// <inheritdoc />
    public Task SetManyAsync(IReadOnlyDictionary<string, string> values, TimeSpan? expiry = null, CancellationToken cancellationToken = default)
        => _operations.SetManyAsync(values, expiry, cancellationToken);

    #endregion

    #region IConfigurationObservable

    /// <inheritdoc />
    public IDisposable Subscribe(string keyPattern, Action<ConfigurationChangeEvent> onChange)
        => _registry.Subscribe(keyPattern, onChange);

    #endregion

    #region IDisposable

    public void Dispose()
    {
        // A second Dispose call returns here without touching the connection again.
        if (_disposed)
        {
            return;
        }

        // Unsubscribe runs before the connection is disposed because it is sent over that
        // connection. FireAndForget keeps Dispose from waiting on the server.
        if (_changeHandler != null)
        {
            _redis.GetSubscriber().Unsubscribe(_notificationChannel, _changeHandler, CommandFlags.FireAndForget);
            _changeHandler = null;
        }

        // Clearing drops all callbacks, so keyspace messages that are still arriving find no
        // subscribers.
        _registry.Clear();

        if (_ownsConnection)
        {
            _redis.Dispose();
        }

        // The registry is disposed last, and handles disposed after this point throw from its
        // disposed lock.
        _registry.Dispose();
        _disposed = true;
        GC.SuppressFinalize(this);
    }

    #endregion
}
