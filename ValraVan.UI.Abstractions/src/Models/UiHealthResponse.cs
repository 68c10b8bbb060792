namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// Aggregated health status for all external services.
/// </summary>
public record UiHealthResponse(
    string Status,
    DateTime Timestamp,
    IReadOnlyList<UiServiceHealth> Services);
