/*
 * Read-side search contract: a query search, drilling into one result, traversing the experience
 * graph, listing recent results and finding related experiences.
 */
using ValraVan.UI.Abstractions.Models;

namespace ValraVan.UI.Abstractions.Services;

public interface IUiSearchService
{
    /// <summary>
    /// The category filter is optional here, as in ListRecentAsync.
    /// </summary>
    Task<UiSearchResponse> SearchAsync(
        string query,
        int limit = 20,
        string? category = null,
        CancellationToken ct = default);

    /// <summary>
    /// Returns null when there is nothing to show, so callers must handle a missing response.
    /// </summary>
    Task<UiDrillResponse?> DrillAsync(
        string id,
        string? itemKey = null,
        CancellationToken ct = default);

    /// <summary>
    /// Also returns a nullable response, starting from one experience id.
    /// </summary>
    Task<UiGraphTraverseResponse?> TraverseGraphAsync(
        string experienceId,
        int hops = 1,
        int limit = 200,
        CancellationToken ct = default);

    Task<IReadOnlyList<UiSearchResult>> ListRecentAsync(
        int limit = 20,
        string? category = null,
        CancellationToken ct = default);

    /// <summary>
    /// Matches on both an aggregate key and free text, five results by default.
    /// </summary>
    Task<IReadOnlyList<UiRelatedExperience>> FindRelatedExperiencesAsync(
        string aggregateKey,
        string text,
        int limit = 5,
        CancellationToken ct = default);
}
