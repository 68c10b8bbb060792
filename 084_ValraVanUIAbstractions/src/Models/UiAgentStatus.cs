namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// Agent availability shown on cards; values are explicit so persisted numbers stay stable.
/// </summary>
public enum UiAgentStatus
{
    Online = 0,
    Offline = 1,
    Busy = 2,
    Degraded = 3,
    Retired = 4
}
