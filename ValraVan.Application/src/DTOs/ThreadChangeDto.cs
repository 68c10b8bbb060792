/*
 * Immutable records describing one change on a thread, with optional line-count and language
 * metadata; only Type, Timestamp and the two line counts are non-nullable.
 */
using ChangeType = ValraVan.Domain.Entities.ChangeType;

namespace ValraVan.Application.DTOs;

public record ThreadChangeDto
{
    public ChangeType Type { get; init; }
    public DateTime Timestamp { get; init; }
    public string? FilePath { get; init; }
    public string? Diff { get; init; }
    public string? Content { get; init; }
    public string? ToolName { get; init; }
    public ChangeMetaDto? Meta { get; init; }
}

public record ChangeMetaDto
{
    public int LinesAdded { get; init; }
    public int LinesRemoved { get; init; }
    /// <summary>
    /// No length or ordering is checked for this array here.
    /// </summary>
    public int[]? LineRange { get; init; }
    public string? FileExtension { get; init; }
    public string? Language { get; init; }
}
