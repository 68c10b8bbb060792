using ValraVan.Configuration.Abstractions;

namespace ValraVan.Configuration.Redis;

/// <summary>
///     Redis configuration store options.
/// </summary>
public class RedisConfigurationStoreOptions : RedisConnectionOptions
{
    /// <summary>
    ///     Key prefix for all configuration keys. Defaults to "config".
    /// </summary>
    public string KeyPrefix { get; set; } = "config";

    /// <summary>
    ///     Default expiry time for configuration entries. Null means no automatic expiration.
    /// </summary>
    public TimeSpan? DefaultExpiry { get; set; }

    /// <summary>
    ///     Maximum key length allowed (Redis limit is 512MB but this adds safety margin).
    /// </summary>
    public int MaxKeyLength { get; set; } = 256;

    /// <summary>
    ///     Enable keyspace event notifications for change subscriptions.
    /// </summary>
    public bool EnableChangeNotifications { get; set; }

    /// <summary>
    ///     Validates the options and throws ArgumentException if invalid.
    /// </summary>
    public void Validate()
    {
        ValidateConnection();

        // Validate accepts lengths from 1 to 1024; a larger value throws even though Redis itself
        // allows much longer keys.
        if (MaxKeyLength < 1 || MaxKeyLength > 1024)
        {
            throw new ArgumentException("MaxKeyLength must be between 1 and 1024", nameof(MaxKeyLength));
        }
    }

    /// <summary>
    ///     Creates a deep copy of these options.
    /// </summary>
    public RedisConfigurationStoreOptions Clone()
    {
        // Every field is a value type or a string, so copying them field by field gives an
        // independent copy.
        return new RedisConfigurationStoreOptions
        {
            ConnectionString = ConnectionString,
            Database = Database,
            KeyPrefix = KeyPrefix,
            DefaultExpiry = DefaultExpiry,
            MaxKeyLength = MaxKeyLength,
            EnableChangeNotifications = EnableChangeNotifications,
            ConnectRetry = ConnectRetry,
            ConnectTimeout = ConnectTimeout,
            SyncTimeout = SyncTimeout
        };
    }
}
