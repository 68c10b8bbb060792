/*
 * Immutable summary record of a thread plus its aggregate change counts; string and collection
 * members default to empty values rather than null, while Summary and SummarizedAt stay nullable.
 */
using ValraVan.Domain.Entities;

namespace ValraVan.Application.DTOs;

public record ThreadDto
{
    public string Id { get; init; } = string.Empty;
    public string AgentType { get; init; } = string.Empty;
    public string AgentSessionId { get; init; } = string.Empty;
    public string UserId { get; init; } = string.Empty;
    public string ProjectPath { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public ThreadStatus Status { get; init; }
    /// <summary>
    /// A plain int with no bound enforced here; it defaults to zero.
    /// </summary>
    public int UpsertCount { get; init; }
    public DateTime LastActivityAt { get; init; }
    public string? Summary { get; init; }
    public DateTime? SummarizedAt { get; init; }
    public List<string> LinkedExperienceIds { get; init; } = new();
    /// <summary>
    /// Defaults to a fresh stats record whose counts are all zero, so readers need no null check.
    /// </summary>
    public ThreadStatsDto Stats { get; init; } = new();
    public DateTime CreatedAt { get; init; }
    public DateTime UpdatedAt { get; init; }
}

public record ThreadStatsDto
{
    public int TotalChanges { get; init; }
    public int FilesModified { get; init; }
    public int LinesAdded { get; init; }
    public int LinesRemoved { get; init; }
    public int PromptsCount { get; init; }
    public int ToolCallsCount { get; init; }
    public int ResponsesCount { get; init; }
}
