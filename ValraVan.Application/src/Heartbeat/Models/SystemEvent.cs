namespace ValraVan.Application.Heartbeat.Models;

/// <summary>
/// Priority hint emitted by plugins / watchers for triage ordering.
/// </summary>
public enum EventPriorityHint
{
    /// <summary>
    /// Members are in ascending urgency, so ordinal comparisons rank Critical highest.
    /// </summary>
    Low,

    Normal,

    High,

    Critical
}

/// <summary>
/// Coarse system health band — aggregated from plugin_runs, backlog, threads, rate signals, etc.
/// </summary>
public enum SystemHealthStatus
{
    /// <summary>
    /// Unknown comes last, so it is not the default value of zero.
    /// </summary>
    Healthy,

    Degraded,

    Unhealthy,

    Unknown
}
