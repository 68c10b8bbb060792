namespace ValraVan.Infrastructure.Stores;

/// <summary>
/// Configuration options for the Redis-backed agent registry.
/// </summary>
public class AgentRegistryOptions
{
    /// <summary>
    /// The key of the configuration section that these options bind from.
    /// </summary>
    public const string SectionName = "AgentRegistry";

    /// <summary>
    /// Seconds before a heartbeat key expires, marking the agent offline.
    /// Default: 90 seconds.
    /// </summary>
    public int HeartbeatTimeoutSeconds { get; set; } = 90;

    /// <summary>
    /// Interval in seconds between health-check sweeps. Default: 15.
    /// </summary>
    public int HealthCheckIntervalSeconds { get; set; } = 15;

    /// <summary>
    /// Maximum number of agents a single user may register simultaneously.
    /// Default: 10.
    /// </summary>
    public int MaxAgentsPerUser { get; set; } = 10;
}
