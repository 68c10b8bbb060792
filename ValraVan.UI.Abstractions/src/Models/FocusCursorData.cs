#pragma warning disable CS8618 // init-only properties set by source generator or JSON deserialization
using System;
using System.Collections.Generic;

namespace ValraVan.UI.Abstractions.Models;

/// <summary>A cursor agent within a focus context.</summary>
public sealed class UiFocusCursorData
{
    public string AgentId { get; init; } = "";
    /// <summary>
    /// No initializer, so this is null unless a serializer or caller sets it, despite the
    /// non-nullable type.
    /// </summary>
    public string Expertise { get; init; }
    public string Status { get; init; } = "Active";
    public string ModelTier { get; init; } = "Sonnet";
    public string DriverType { get; init; } = "manual";
    /// <summary>
    /// Null and empty can both arrive; a UI should treat either as "no findings".
    /// </summary>
    public List<UiCursorFindingData>? Findings { get; init; }
    /// <summary>
    /// Default is DateTime.MinValue when unset, which reads as a very old heartbeat rather than a
    /// missing one.
    /// </summary>
    public DateTime LastHeartbeat { get; init; }

    /// <summary>
    /// Driver configuration and progress for this cursor.
    /// Null when no driver is running for this cursor.
    /// </summary>
    public UiCursorDriverConfig? Driver { get; init; }
}

/// <summary>
/// Driver configuration and execution state for a single cursor.
/// </summary>
public sealed class UiCursorDriverConfig
{
    public string Instruction { get; init; } = "";
    public int MaxToolCalls { get; init; }
    /// <summary>
    /// Counts against MaxToolCalls; both default to zero, so a ratio needs a zero guard.
    /// </summary>
    public int ToolCallCount { get; init; }
    public int TokensUsed { get; init; }
    public string? Synthesis { get; init; }
    public string? Error { get; init; }
    public string? RunId { get; init; }
}

/// <summary>A finding within the cursors section.</summary>
public sealed class UiCursorFindingData
{
    /// <summary>
    /// Carries no ID, so matching against VoteSummary keys cannot be done from this shape alone.
    /// </summary>
    public string Content { get; init; } = "";
    public string Status { get; init; } = "Open";
    public int VoteScore { get; init; }
}
