using System;

namespace ValraVan.Domain.Entities;

/// <summary>
/// Represents a discrete change made within a conversation thread.
/// </summary>
public sealed record ThreadChange
{
    /// <summary>
    /// Type of change.
    /// </summary>
    public ChangeType Type { get; init; }

    /// <summary>
    /// Timestamp of the change (UTC).
    /// </summary>
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Path of the file affected by the change.
    /// </summary>
    public string? FilePath { get; init; }

    /// <summary>
    /// Diff content (for modifications).
    /// </summary>
    public string? Diff { get; init; }

    /// <summary>
    /// Full content (for creations).
    /// </summary>
    public string? Content { get; init; }

    /// <summary>
    /// Tool that triggered the change (for tool_call type).
    /// </summary>
    public string? ToolName { get; init; }

    /// <summary>
    /// Additional metadata about the change.
    /// </summary>
    public ChangeMeta? Meta { get; init; }
}

/// <summary>
/// Additional metadata for a change.
/// </summary>
public sealed record ChangeMeta
{
    /// <summary>
    /// Number of lines added.
    /// </summary>
    public int LinesAdded { get; init; }

    /// <summary>
    /// Number of lines removed.
    /// </summary>
    public int LinesRemoved { get; init; }

    /// <summary>
    /// Range of lines affected [start, end].
    /// </summary>
    public int[]? LineRange { get; init; }

    /// <summary>
    /// File extension (e.g., "py", "cs").
    /// </summary>
    public string? FileExtension { get; init; }

    /// <summary>
    /// Programming language name.
    /// </summary>
    public string? Language { get; init; }
}

/// <summary>
/// Configuration for a specific thread.
/// </summary>
public sealed record ThreadConfig
{
    /// <summary>
    /// Number of changes before triggering summarization.
    /// </summary>
    public int SummarizeAfterUpserts { get; init; } = 100;

    /// <summary>
    /// Number of minutes of inactivity before summarizing.
    /// </summary>
    public int SummarizeAfterIdleMinutes { get; init; } = 30;

    /// <summary>
    /// Maximum number of changes to keep in the thread.
    /// </summary>
    public int MaxChangesToKeep { get; init; } = 500;
}

/// <summary>
/// Statistics for a conversation thread.
/// </summary>
public sealed record ThreadStats
{
    /// <summary>
    /// Total number of changes.
    /// </summary>
    public int TotalChanges { get; init; }

    /// <summary>
    /// Number of modified files.
    /// </summary>
    public int FilesModified { get; init; }

    /// <summary>
    /// Total lines added.
    /// </summary>
    public int LinesAdded { get; init; }

    /// <summary>
    /// Total lines removed.
    /// </summary>
    public int LinesRemoved { get; init; }

    /// <summary>
    /// Number of prompts in the conversation.
    /// </summary>
    public int PromptsCount { get; set; }

    /// <summary>
    /// Number of tool calls.
    /// </summary>
    public int ToolCallsCount { get; set; }

    /// <summary>
    /// Number of agent responses.
    /// </summary>
    public int ResponsesCount { get; set; }
}
