/*
 * Holds one knowledge or experience record as a data object whose properties are all init-only, so
 * they are set once, typically in an object initializer, and afterwards only read.
 */
namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// Structured knowledge response; also used for experience entries
/// (the <see cref="Category"/> field discriminates).
/// </summary>
public sealed class UiDrillResponse
{
    /// <summary>
    /// Id and Source default to an empty string, so they are never null unless a caller sets null
    /// explicitly; the other text properties stay null when not set.
    /// </summary>
    public string Id { get; init; } = "";
    public string? Title { get; init; }
    public string Source { get; init; } = "";
    public string? Content { get; init; }
    public string? Category { get; init; }
    public string? Tags { get; init; }
    /// <summary>
    /// A null list means the value was not supplied, which differs from an empty list.
    /// </summary>
    public IReadOnlyList<string>? ParentIds { get; init; }
    public IReadOnlyList<string>? ChildIds { get; init; }
    /// <summary>
    /// These are non-nullable, so an unset timestamp reads as DateTime.MinValue rather than null.
    /// </summary>
    public DateTime CreatedAt { get; init; }
    public DateTime UpdatedAt { get; init; }
    public long DurationMs { get; init; }

    // ── Experience-mode extras ──────────────────────────────────────────────
    public string? EntityKey { get; init; }
    /// <summary>
    /// Every property from here down is nullable, so a record that sets none of them leaves each
    /// one null.
    /// </summary>
    public IReadOnlyList<UiDrillGraphLink>? OutgoingLinks { get; init; }
    public IReadOnlyList<UiDrillGraphLink>? IncomingLinks { get; init; }
    public DateTime? LinksComputedAt { get; init; }
    public string? Description { get; init; }
    public string? Problem { get; init; }
    public string? Solution { get; init; }
    public string? Outcome { get; init; }
    public string? CodeExample { get; init; }
    public IReadOnlyList<string>? RelatedFiles { get; init; }
    public IReadOnlyList<string>? RelatedTools { get; init; }
    public IReadOnlyList<string>? RelatedErrors { get; init; }
    /// <summary>
    /// Being nullable, these numbers tell "not supplied" (null) apart from a real zero.
    /// </summary>
    public double? ConfidenceScore { get; init; }
    public int? UsageCount { get; init; }
    public DateTime? LastRecalledAt { get; init; }
    public int? PositiveFeedback { get; init; }
    public int? NegativeFeedback { get; init; }
    public string? ProjectContext { get; init; }
    public string? CreatedBy { get; init; }
    public string? SupersedesId { get; init; }
    public IReadOnlyList<string>? AlternativeIds { get; init; }
    public UiDrillAttribution? Attribution { get; init; }
    public IReadOnlyList<UiDrillAttribution>? Contributors { get; init; }
    public UiDrillExperienceContext? Context { get; init; }
    /// <summary>
    /// As a bool?, this has three states: true, false, or null when unknown.
    /// </summary>
    public bool? IsEmbedded { get; init; }
}
