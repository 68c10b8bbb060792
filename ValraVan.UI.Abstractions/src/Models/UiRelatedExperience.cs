/*
 * Immutable related-experience result carrying a score and an exact-match flag.
 */
namespace ValraVan.UI.Abstractions.Models;

public sealed record UiRelatedExperience(string Id, string Title, string Category, double Score, bool IsExactMatch);
