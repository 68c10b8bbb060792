namespace ValraVan.Application.DTOs;

/// <summary>
/// Request to promote a cached conversation value to an experience. Problem, Solution and Outcome
/// left null are filled from the cached JSON value where it has them.
/// </summary>
public record PromoteToExperienceRequest
{
    public string Category { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string? Problem { get; init; }
    public string? Solution { get; init; }
    public string? Outcome { get; init; }
    public List<string> Tags { get; init; } = [];
    public string CreatedBy { get; init; } = string.Empty;
    public bool DeleteCacheAfterPromotion { get; init; }
}
