/*
 * Manages experience categories on top of the category repository. Each category can name a
 * parent, which forms a tree. Lookups turn a missing category into a NotFound result. Listings are
 * ordered by SortOrder, then by DisplayName, and a category cannot be deleted while it still has
 * direct children.
 */
using System.Diagnostics.CodeAnalysis;
using ValraVan.Application.Interfaces;
using ValraVan.Domain.Entities;
using ValraVan.Domain.Repositories;
using ValraVan.SharedKernel;

namespace ValraVan.Application.Services;

/// <summary>
/// Application service for managing experience categories
/// </summary>
public class ExperienceCategoryService : IExperienceCategoryService
{
    private readonly IExperienceCategoryRepository _categoryRepository;

    public ExperienceCategoryService(IExperienceCategoryRepository categoryRepository)
    {
        _categoryRepository = categoryRepository;
    }
    
    /// <summary>
    /// Creates a new experience category
    /// </summary>
    public async Task<ExperienceCategory> CreateCategoryAsync(
        string name,
        string displayName,
        string description,
        string? parentId = null,
        CancellationToken cancellationToken = default)
    {
        // This method checks neither that parentId exists nor that name is unused; it passes the
        // values to Create and returns whatever AddAsync hands back.
        var category = ExperienceCategory.Create(name, displayName, description, parentId);
        return await _categoryRepository.AddAsync(category, cancellationToken).ConfigureAwait(false);
    }
    
    /// <summary>
    /// Gets a category by ID
    /// </summary>
    public async Task<Result<ExperienceCategory>> GetCategoryAsync(
        string id,
        CancellationToken cancellationToken = default)
    {
        var category = await _categoryRepository.GetByIdAsync(id, cancellationToken).ConfigureAwait(false);
        if (category == null)
        {
            return Result<ExperienceCategory>.Failure(Error.NotFound("ExperienceCategory", id));
        }
        
        return Result<ExperienceCategory>.Success(category);
    }
    
    /// <summary>
    /// Gets all categories sorted by sort order then display name
    /// </summary>
    public async Task<List<ExperienceCategory>> GetAllCategoriesAsync(
        CancellationToken cancellationToken = default)
    {
        var categories = await _categoryRepository.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Sorting happens in memory after loading every category. For example, (SortOrder 1,
        // "Beta"), (1, "Alpha"), (0, "Zeta") come out as Zeta, Alpha, Beta.
        return categories.OrderBy(c => c.SortOrder).ThenBy(c => c.DisplayName).ToList();
    }
    
    /// <summary>
    /// Gets subcategories of a parent category
    /// </summary>
    public async Task<List<ExperienceCategory>> GetSubCategoriesAsync(
        string? parentId,
        CancellationToken cancellationToken = default)
    {
        // parentId may be null and is passed to the repository as is; the same two-level ordering
        // as GetAllCategoriesAsync is applied.
        var categories = await _categoryRepository.FindByParentIdAsync(parentId, cancellationToken).ConfigureAwait(false);
        return categories.OrderBy(c => c.SortOrder).ThenBy(c => c.DisplayName).ToList();
    }
    
    /// <summary>
    /// Updates an existing category
    /// </summary>
    public async Task<Result<ExperienceCategory>> UpdateCategoryAsync(
        string id,
        string displayName,
        string? description,
        CancellationToken cancellationToken = default)
    {
        var category = await _categoryRepository.GetByIdAsync(id, cancellationToken).ConfigureAwait(false);
        if (category == null)
        {
            return Result<ExperienceCategory>.Failure(Error.NotFound("ExperienceCategory", id));
        }
        
        // Only display name and description change here; name and parent are not touched by this
        // method.
        category.Update(displayName, description);
        // The returned object is the repository's result from UpdateAsync, not the instance that
        // was modified.
        var updated = await _categoryRepository.UpdateAsync(category, cancellationToken).ConfigureAwait(false);
        
        return Result<ExperienceCategory>.Success(updated);
    }
    
    /// <summary>
    /// Deletes a category by ID
    /// </summary>
    public async Task<Result<bool>> DeleteCategoryAsync(
        string id,
        CancellationToken cancellationToken = default)
    {
        var category = await _categoryRepository.GetByIdAsync(id, cancellationToken).ConfigureAwait(false);
        if (category == null)
        {
            return Result<bool>.Failure(Error.NotFound("ExperienceCategory", id));
        }
        
        // Check if any child categories exist before deleting (referential integrity)
        var children = await _categoryRepository.FindByParentIdAsync(id, cancellationToken).ConfigureAwait(false);
        // Only direct children are looked up, and one is enough to refuse the delete.
        // Grandchildren need no separate check, because they sit under a child that already blocks
        // the delete.
        if (children.Any())
        {
            return Result<bool>.Failure(Error.Conflict(
                $"Category '{id}' has subcategories; delete or reparent them first."));
        }
        
        // Reached only when the category exists and has no children.
        await _categoryRepository.DeleteAsync(id, cancellationToken).ConfigureAwait(false);
        return Result<bool>.Success(true);
    }
}
