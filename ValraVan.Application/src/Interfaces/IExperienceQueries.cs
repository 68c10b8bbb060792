using ValraVan.Application.DTOs;
using ValraVan.SharedKernel;

namespace ValraVan.Application.Interfaces;

/// <summary>
/// Interface for experience read/search operations.
/// </summary>
#pragma warning disable S1133
public interface IExperienceQueries
{
    /// <summary>
    /// Gets an experience by ID.
    /// </summary>
    Task<Result<ExperienceDto>> GetExperienceAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Searches for experiences similar to a natural language query.
    /// </summary>
    Task<Result<List<ExperienceSearchResult>>> SearchSimilarAsync(string query, int limit = 10, double scoreThreshold = 0.7, string? category = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets experiences by category.
    /// </summary>
    Task<List<ExperienceDto>> GetByCategoryAsync(string category, int page = 1, int pageSize = 20, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets top experiences by success rate and recall count.
    /// </summary>
    Task<List<ExperienceDto>> GetTopExperiencesAsync(int limit = 10, string? category = null, CancellationToken cancellationToken = default);
}
