namespace ValraVan.Application.DTOs;

/// <summary>
/// Request to explicitly trigger thread summarization.
/// </summary>
public record SummarizeThreadRequest
{
    /// <summary>
    /// Thread ID to summarize.
    /// </summary>
    public string ThreadId { get; set; } = string.Empty;

    /// <summary>
    /// Whether to create an Experience record from the summary.
    /// Experiences are long-term learning artifacts that get reinforced over time.
    /// </summary>
    public bool CreateExperience { get; set; }

    /// <summary>
    /// Optional category for the Experience (e.g., "Lesson", "Pattern", "Decision").
    /// </summary>
    public string? ExperienceCategory { get; set; }
}
