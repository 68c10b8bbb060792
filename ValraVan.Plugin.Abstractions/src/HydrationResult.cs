using System.Text.Json;

namespace ValraVan.Plugin.Abstractions;

/// <summary>
/// Result from a hydrator plugin.
/// Hydrators process content: summarize, extract, analyze, reformat.
/// </summary>
public sealed record HydrationResult
{
    /// <summary>
    /// Human-readable title (can be same as input or generated).
    /// </summary>
    public required string Title { get; init; }

    /// <summary>
    /// Content summary or description.
    /// </summary>
    public string? Summary { get; init; }

    /// <summary>
    /// Extracted/processed content as JSON.
    /// </summary>
    public JsonDocument? ContentJson { get; init; }

    /// <summary>
    /// Tags extracted or generated.
    /// </summary>
    public IReadOnlyList<string>? Tags { get; init; }

    /// <summary>
    /// User ID associated (if known from context).
    /// </summary>
    public string? UserId { get; init; }

    /// <summary>
    /// Content priority (low, medium, high, critical).
    /// </summary>
    public string? Priority { get; init; } = "medium";
}
