using ValraVan.SharedKernel;

namespace ValraVan.Domain.Entities;

/// <summary>
/// Domain entity representing an experience category with optional hierarchy.
/// Categories can have parent categories to form a tree structure.
/// </summary>
public class ExperienceCategory : Entity
{
    /// <summary>
    /// Unique category name (e.g., "programming", "debugging").
    /// </summary>
    public string Name { get; private set; } = string.Empty;

    /// <summary>
    /// Display name for UI.
    /// </summary>
    public string DisplayName { get; private set; } = string.Empty;

    /// <summary>
    /// Description of the category.
    /// </summary>
    public string Description { get; private set; } = string.Empty;

    /// <summary>
    /// Parent category ID (if this is a sub-category).
    /// Null for top-level categories.
    /// </summary>
    public string? ParentId { get; private set; }

    /// <summary>
    /// Icon identifier for UI display.
    /// </summary>
    public string? Icon { get; private set; }

    /// <summary>
    /// Color for UI display (hex format, e.g., "#4CAF50").
    /// </summary>
    public string? Color { get; private set; }

    /// <summary>
    /// Whether this category is active/visible.
    /// </summary>
    public bool IsActive { get; private set; } = true;

    /// <summary>
    /// Number of experiences in this category (cached denormalization for performance).
    /// </summary>
    public int ExperienceCount { get; private set; } = 0;

    /// <summary>
    /// Display order within parent category.
    /// </summary>
    public int SortOrder { get; private set; } = 0;

    /// <summary>
    /// Updates the category information.
    /// </summary>
    public void Update(string displayName, string description)
    {
        // Name is not touched, so it stays as lowercased by Create.
        DisplayName = displayName;
        Description = description;
        MarkAsUpdated();
    }

    /// <summary>
    /// Increments the experience count.
    /// </summary>
    public void IncrementExperienceCount()
    {
        // There is no upper bound. The value is a cached figure and is not recomputed against the
        // real experiences here.
        ExperienceCount++;
        MarkAsUpdated();
    }

    /// <summary>
    /// Decrements the experience count.
    /// </summary>
    public void DecrementExperienceCount()
    {
        // The count never goes below zero. A decrement at zero does nothing and leaves the update
        // timestamp unchanged.
        if (ExperienceCount > 0)
        {
            ExperienceCount--;
            MarkAsUpdated();
        }
    }

    /// <summary>
    /// Sets the parent category.
    /// </summary>
    public void SetParent(string? parentId)
    {
        // Null makes this a top-level category.
        ParentId = parentId;
        MarkAsUpdated();
    }

    /// <summary>
    /// Sets the appearance properties.
    /// </summary>
    public void SetAppearance(string? icon, string? color)
    {
        Icon = icon;
        Color = color;
        MarkAsUpdated();
    }

    /// <summary>
    /// Sets the active state.
    /// </summary>
    public void SetActive(bool isActive)
    {
        IsActive = isActive;
        MarkAsUpdated();
    }

    /// <summary>
    /// Sets the sort order.
    /// </summary>
    public void SetSortOrder(int sortOrder)
    {
        SortOrder = sortOrder;
        MarkAsUpdated();
    }

    /// <summary>
    /// Creates a new experience category.
    /// </summary>
    public static ExperienceCategory Create(
        string name,
        string displayName,
        string description,
        string? parentId = null)
    {
        // Name is lowercased with the invariant culture, so "Debugging" and "debugging" give the
        // same name on any machine locale. Display name and description keep the caller's casing.
        // A null name throws here.
        return new ExperienceCategory
        {
            Name = name.ToLowerInvariant(),
            DisplayName = displayName,
            Description = description,
            ParentId = parentId
        };
    }
}
