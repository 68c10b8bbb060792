namespace ValraVan.Application.Abstractions.Models;

/// <summary>
/// DTO for the structured response contract of the landscape view.
///
/// This is a stable, documented type that entry surfaces consume.
/// </summary>
public record LandscapeResponse(
    string Mode,
    string Query,
    string CurrentFocus,
    int FocusCount,
    IReadOnlyList<FocusSummary> Focuses,
    IReadOnlyList<RecentItem> RecentActivity,
    IReadOnlyList<ContinuumHint> ContinuumHints,
    FocusGraphInfo Graph,
    long DurationMs);
