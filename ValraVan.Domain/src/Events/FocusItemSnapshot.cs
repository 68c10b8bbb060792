/*
 * Holds one focus item's state as plain init-only properties for a committed snapshot. Lists
 * default to empty and Type defaults to Memory, so a snapshot built without them has empty lists
 * rather than nulls.
 */
namespace ValraVan.Domain.Events;

/// <summary>
/// Serializable state of one focus item, as carried in a committed focus snapshot.
/// </summary>
public class FocusItemSnapshot
{
    public string Key { get; init; } = string.Empty;
    public FocusItemType Type { get; init; } = FocusItemType.Memory;
    public string? Content { get; init; }
    public string? Tags { get; init; }
    public string? Category { get; init; }
    public int? TtlSeconds { get; init; }
    public double Distance { get; init; }
    public List<string> ParentIds { get; init; } = [];
    public List<string> ChildIds { get; init; } = [];
    public FocusExperienceType? ExpType { get; init; }
    public bool Dismissed { get; init; }
    public string? DatabaseId { get; init; }
    public List<string> AttachedFocuses { get; init; } = [];
    public DateTime CreatedAt { get; init; }
    public DateTime UpdatedAt { get; init; }
}
