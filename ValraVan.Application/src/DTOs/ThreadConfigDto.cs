namespace ValraVan.Application.DTOs;

/// <summary>
/// Configuration options for thread management.
/// </summary>
public record ThreadConfigDto
{
    /// <summary>
    /// Minimum upserts before summarization triggers.
    /// Default: 100
    /// </summary>
    public int SummarizeAfterUpserts { get; init; } = 100;

    /// <summary>
    /// Minutes of inactivity before summarization triggers.
    /// Default: 30
    /// </summary>
    public int SummarizeAfterIdleMinutes { get; init; } = 30;

    /// <summary>
    /// Maximum number of changes to keep in the delta log.
    /// Default: 500
    /// </summary>
    public int MaxChangesToKeep { get; init; } = 500;
}
