namespace ValraVan.Application.DTOs;

/// <summary>
/// Result of thread summarization.
/// </summary>
public record SummarizeThreadResult
{
    /// <summary>
    /// The ThreadId that was summarized.
    /// </summary>
    public string ThreadId { get; init; } = string.Empty;

    /// <summary>
    /// The generated summary text.
    /// </summary>
    public string Summary { get; init; } = string.Empty;

    /// <summary>
    /// The experience ID if an experience was created.
    /// </summary>
    public string? CreatedExperienceId { get; init; }

    /// <summary>
    /// UTC timestamp when summarization completed.
    /// </summary>
    public DateTime SummarizedAt { get; init; }
}
