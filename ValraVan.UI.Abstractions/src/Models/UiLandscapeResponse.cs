namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// Flattened summary view of the landscape, exposed to the UI.
/// </summary>
public record UiLandscapeResponse(
    IReadOnlyList<UiFocusSummary> Focuses,
    IReadOnlyList<UiRecentItem> RecentActivity,
    string? DefaultFocusKey = null);

/// <summary>
/// A compact representation of a landscape focus.
/// </summary>
public record UiFocusSummary(
    string Key,
    string Title,
    int ItemCount,
    DateTime LastUpdated);
