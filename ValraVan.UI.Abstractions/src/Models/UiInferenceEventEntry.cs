namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// A single inference text event for a cursor's stream history.
/// </summary>
public sealed class UiInferenceEventEntry
{
    public string EventType { get; init; } = "";
    public string? ToolName { get; init; }
    public string? ToolCallId { get; init; }
    public string? Text { get; init; }
    public string? Status { get; init; }
    /// <summary>
    /// Nullable so an absent duration stays distinct from a measured zero.
    /// </summary>
    public int? DurationMs { get; init; }
}
