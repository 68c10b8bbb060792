/*
 * Defines the request and response shapes of the experience-category API. CategoryResponse.From
 * copies each field of a domain ExperienceCategory one to one, so a property added to the response
 * must also be set there or it keeps its default.
 */
using ValraVan.Domain.Entities;

namespace ValraVan.Api.Controllers;

/// <summary>Request to create an experience category.</summary>
public sealed record CreateCategoryRequest
{
    /// <summary>
    /// Strings default to empty, so an omitted JSON field binds as "" rather than null; only
    /// ParentId can be null.
    /// </summary>
    public string Name { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string? ParentId { get; init; }
}

/// <summary>Request to update a category's display name and description.</summary>
public sealed record UpdateCategoryRequest
{
    /// <summary>
    /// An update carries only these two fields; Name and ParentId have no place in this shape.
    /// </summary>
    public string DisplayName { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
}

/// <summary>An experience category as the API returns it.</summary>
public sealed record CategoryResponse
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string? ParentId { get; init; }
    public string? Icon { get; init; }
    public string? Color { get; init; }
    public bool IsActive { get; init; }
    /// <summary>
    /// The count is copied as stored on the category, not computed here.
    /// </summary>
    public int ExperienceCount { get; init; }
    public int SortOrder { get; init; }
    /// <summary>
    /// Timestamps pass through unchanged, with whatever DateTime kind the entity holds.
    /// </summary>
    public DateTime CreatedAt { get; init; }
    public DateTime UpdatedAt { get; init; }

    /// <summary>Maps a domain category to its response shape.</summary>
    public static CategoryResponse From(ExperienceCategory category) => new()
    {
        Id = category.Id,
        Name = category.Name,
        DisplayName = category.DisplayName,
        Description = category.Description,
        ParentId = category.ParentId,
        Icon = category.Icon,
        Color = category.Color,
        IsActive = category.IsActive,
        ExperienceCount = category.ExperienceCount,
        SortOrder = category.SortOrder,
        CreatedAt = category.CreatedAt,
        UpdatedAt = category.UpdatedAt
    };
}
