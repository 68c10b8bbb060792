namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// Agent availability shown on cards; values are explicit so persisted numbers stay stable.
/// Active..Paused mirror the registry's agent lifecycle states the host maps from.
/// </summary>
public enum UiAgentStatus
{
    Online = 0,
    Offline = 1,
    Busy = 2,
    Degraded = 3,
    Retired = 4,
    /// <summary>Stopped reporting healthy heartbeats or reported a fault.</summary>
    Error = 5,
    Active = 6,
    Suspended = 7,
    Training = 8,
    Paused = 9
}
