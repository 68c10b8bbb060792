namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// List row form. <see cref="IsHealthy"/> stays nullable, matching the detail DTO: the
/// runtime's "unknown" status (≠ Healthy / ≠ Unhealthy) is a legitimate state and must not
/// be collapsed to false.
/// </summary>
public sealed record UiPluginListItem(
    string Key,
    string? Name,
    string? Version,
    string Type,
    bool IsEnabled,
    bool? IsHealthy,
    IReadOnlyList<string> OperationCategories,
    UiPluginReadiness Readiness);
