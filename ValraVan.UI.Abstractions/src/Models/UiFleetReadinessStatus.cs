/*
 * Three fleet readiness values, numbered like UiPluginReadinessStatus's Ready, Warn and Blocked.
 */
namespace ValraVan.UI.Abstractions.Models;

public enum UiFleetReadinessStatus
{
    Ready = 0,
    Warn = 1,
    Blocked = 2
}
