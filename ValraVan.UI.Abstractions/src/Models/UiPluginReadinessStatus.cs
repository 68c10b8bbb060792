namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// Same scale as fleet readiness, applied per plugin.
/// </summary>
public enum UiPluginReadinessStatus
{
    Ready = 0,
    Warn = 1,
    Blocked = 2,

    /// <summary>Other names the host uses: Degraded is yellow (Warn), Unavailable is red (Blocked).</summary>
    Degraded = Warn,
    Unavailable = Blocked
}
