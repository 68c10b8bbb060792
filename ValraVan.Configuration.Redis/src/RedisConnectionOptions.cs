namespace ValraVan.Configuration.Redis;

/// <summary>
///     Base options for Redis connection configuration.
/// </summary>
public abstract class RedisConnectionOptions
{
    /// <summary>
    ///     Redis connection string (e.g., "localhost:6379").
    /// </summary>
    public string ConnectionString { get; set; } = "localhost:6379";

    /// <summary>
    ///     Redis database number to use (0-15 typically).
    /// </summary>
    public int Database { get; set; }

    /// <summary>
    ///     Maximum number of connection retries.
    /// </summary>
    public int ConnectRetry { get; set; } = 3;

    /// <summary>
    ///     Connection timeout for initial connection.
    /// </summary>
    public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>
    ///     Synchronous operations timeout.
    /// </summary>
    public TimeSpan SyncTimeout { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>
    ///     Validates the connection options.
    /// </summary>
    protected void ValidateConnection()
    {
        if (string.IsNullOrWhiteSpace(ConnectionString))
        {
            throw new ArgumentException("Redis connection string is required", nameof(ConnectionString));
        }

        // Databases outside 0 to 15 are rejected even where the server is configured with more.
        if (Database < 0 || Database > 15)
        {
            throw new ArgumentException("Database must be between 0 and 15", nameof(Database));
        }

        if (ConnectRetry < 0)
        {
            throw new ArgumentException("ConnectRetry must be non-negative", nameof(ConnectRetry));
        }

        // A zero or negative timeout is refused because the connect step would then fail at once.
        if (ConnectTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentException("ConnectTimeout must be positive", nameof(ConnectTimeout));
        }

        if (SyncTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentException("SyncTimeout must be positive", nameof(SyncTimeout));
        }
    }
}
