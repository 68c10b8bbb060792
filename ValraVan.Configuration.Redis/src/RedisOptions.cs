/*
 * Holds the Redis feature-flag provider's settings on top of the shared connection settings,
 * validates them before the provider is registered, and can build a new object with the same
 * values.
 */
namespace ValraVan.Configuration.Redis;

public class RedisOptions : RedisConnectionOptions
{
    public string KeyPrefix { get; set; } = "features";

    public TimeSpan? DefaultExpiry { get; set; }

    public bool DefaultValue { get; set; } = false;

    public bool EnableChangeNotifications { get; set; }

    public int KeepAlive { get; set; } = 60;

    /// <summary>
    ///     Validates options and throws if invalid
    /// </summary>
    public void Validate()
    {
        ValidateConnection();

        // Zero passes; only negative values are rejected, and only after the inherited connection
        // checks have passed.
        if (KeepAlive < 0)
        {
            throw new ArgumentException("KeepAlive must be non-negative", nameof(KeepAlive));
        }
    }

    /// <summary>
    ///     Creates a copy of these options
    /// </summary>
    public RedisOptions Clone()
    {
        // Copies each property by hand, inherited connection ones included, so a newly added
        // property must be listed here or the copy keeps its default.
        return new RedisOptions
        {
            ConnectionString = ConnectionString,
            Database = Database,
            KeyPrefix = KeyPrefix,
            DefaultExpiry = DefaultExpiry,
            DefaultValue = DefaultValue,
            EnableChangeNotifications = EnableChangeNotifications,
            ConnectRetry = ConnectRetry,
            ConnectTimeout = ConnectTimeout,
            SyncTimeout = SyncTimeout,
            KeepAlive = KeepAlive
        };
    }
}
