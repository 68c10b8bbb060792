using System;

namespace ValraVan.Storage.EfCore.Postgres;

/// <summary>
/// PostgreSQL-specific resilience configuration extending base EF Core options.
/// Includes all Npgsql connection pool and client-side resilience settings.
/// </summary>
public class PostgresResilienceOptions : EfCoreResilienceOptions
{
    // === PostgreSQL Connection Pool Settings ===
    /// <summary>
    /// Maximum connections in the pool. Default: 100
    /// Production guidance: Size based on (Concurrent Users × Average Connection Hold Time) × Safety Factor.
    /// Example: 500 concurrent users × 0.1s × 1.5 = ~50-75 connections.
    /// Monitor: npgsql_pool_connections_busy / npgsql_pool_connections_idle
    /// </summary>
    public int MaxPoolSize { get; set; } = 100;

    /// <summary>
    /// Minimum connections to maintain in the pool. Default: 10
    /// Keeps warm connections ready to reduce startup latency.
    /// </summary>
    public int MinPoolSize { get; set; } = 10;

    /// <summary>
    /// Connection lifetime in seconds. Default: 300 (5 minutes)
    /// Forces connection rotation to prevent stale connections and handle DNS changes.
    /// Should be less than database's connection timeout.
    /// </summary>
    public int ConnectionLifetimeSeconds { get; set; } = 300;

    /// <summary>
    /// Maximum idle time in seconds before a connection is closed. Default: 60
    /// Prevents resource waste from unused connections.
    /// </summary>
    public int ConnectionIdleLifetimeSeconds { get; set; } = 60;

    /// <summary>
    /// Interval in seconds to prune idle connections. Default: 10
    /// How often the pool checks for and removes idle connections.
    /// </summary>
    public int ConnectionPruningIntervalSeconds { get; set; } = 10;

    /// <summary>
    /// Enables Npgsql multiplexing. Default: false
    /// </summary>
    public bool EnableMultiplexing { get; set; }

    /// <summary>
    /// Command timeout in seconds. Default: 30
    /// Fail-fast timeout for queries to detect connection failures quickly.
    /// </summary>
    public int CommandTimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// Enable client-side TCP keepalives. Default: true
    /// Detects dead TCP connections (e.g., network failures) before queries fail.
    /// </summary>
    public bool EnableKeepalive { get; set; } = true;

    /// <summary>
    /// Keepalive idle time in seconds. Default: 60
    /// How long to wait before sending keepalive probes on idle connections.
    /// </summary>
    public int KeepaliveIntervalSeconds { get; set; } = 60;

    // === Npgsql Built-in Retry (Fallback) ===
    /// <summary>
    /// Enable Npgsql's built-in retry mechanism as a fallback. Default: true
    /// Npgsql's retry is less sophisticated than our resilience policy but provides
    /// a safety net for errors we might not catch in our policy.
    /// </summary>
    public bool EnableNpgsqlRetry { get; set; } = true;

    /// <summary>
    /// Max retries for Npgsql built-in retry. Default: 3
    /// Should be less than or equal to the main RetryCount to avoid excessive retries.
    /// </summary>
    public int NpgsqlMaxRetries { get; set; } = 3;

    /// <summary>
    /// Delay in seconds between Npgsql retries. Default: 5
    /// </summary>
    public int NpgsqlRetryDelaySeconds { get; set; } = 5;

    /// <summary>
    /// Checks only the settings listed here; the pruning interval, keepalive and Npgsql retry
    /// values are not validated.
    /// </summary>
    public override void Validate()
    {
        // Base rules run first, so their errors are reported before the pool checks.
        base.Validate();

        // Zero is rejected for the maximum, but the minimum may be zero.
        if (MaxPoolSize <= 0)
            throw new ArgumentException("MaxPoolSize must be positive");
        if (MinPoolSize < 0)
            throw new ArgumentException("MinPoolSize cannot be negative");
        // Equal sizes are allowed, giving a fixed pool size.
        if (MinPoolSize > MaxPoolSize)
            throw new ArgumentException("MinPoolSize cannot exceed MaxPoolSize");
        if (ConnectionLifetimeSeconds < 0)
            throw new ArgumentException("ConnectionLifetimeSeconds cannot be negative");
        if (ConnectionIdleLifetimeSeconds < 0)
            throw new ArgumentException("ConnectionIdleLifetimeSeconds cannot be negative");
        if (CommandTimeoutSeconds <= 0)
            throw new ArgumentException("CommandTimeoutSeconds must be positive");
    }

    /// <summary>
    /// Applies Npgsql connection pool settings to a connection string.
    /// </summary>
    public string ApplyToConnectionString(string baseConnectionString)
    {
        // These values override any matching keys already present in the base string.
        var builder = new Npgsql.NpgsqlConnectionStringBuilder(baseConnectionString)
        {
            MaxPoolSize = MaxPoolSize,
            MinPoolSize = MinPoolSize,
            ConnectionLifetime = ConnectionLifetimeSeconds,
            ConnectionIdleLifetime = ConnectionIdleLifetimeSeconds,
            ConnectionPruningInterval = ConnectionPruningIntervalSeconds,
            Multiplexing = EnableMultiplexing,
            CommandTimeout = CommandTimeoutSeconds,
            KeepAlive = EnableKeepalive ? KeepaliveIntervalSeconds : 0,
        };

        // The returned string is rebuilt by the builder, so key names and order may differ from
        // the input.
        return builder.ToString();
    }
}
