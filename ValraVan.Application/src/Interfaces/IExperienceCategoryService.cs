using ValraVan.Domain.Entities;
using ValraVan.SharedKernel;

namespace ValraVan.Application.Interfaces;

/// <summary>
/// Interface for experience category management
/// </summary>
#pragma warning disable S1133
public interface IExperienceCategoryService
{
    /// <summary>
    /// Creates a new category
    /// </summary>
    Task<ExperienceCategory> CreateCategoryAsync(string name, string displayName, string description, string? parentId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets a category by ID
    /// </summary>
    Task<Result<ExperienceCategory>> GetCategoryAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets all categories
    /// </summary>
    Task<List<ExperienceCategory>> GetAllCategoriesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets subcategories of a parent category
    /// </summary>
    Task<List<ExperienceCategory>> GetSubCategoriesAsync(string parentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates a category
    /// </summary>
    Task<Result<ExperienceCategory>> UpdateCategoryAsync(string id, string displayName, string description, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a category
    /// </summary>
    Task<Result<bool>> DeleteCategoryAsync(string id, CancellationToken cancellationToken = default);
}
#pragma warning restore S1133
