namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// Same scale as fleet readiness, applied per plugin.
/// </summary>
public enum UiPluginReadinessStatus
{
    Ready = 0,
    Warn = 1,
    Blocked = 2
}
