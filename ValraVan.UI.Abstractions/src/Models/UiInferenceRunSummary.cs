/*
 * Summarises one inference run for a cursor with init-only properties; Status starts as "Active",
 * and Synthesis and Error stay null unless set.
 */
#pragma warning disable CS8618 // init-only property set by source generator / JSON deserialization
using System;

namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// Summary of a completed (or active) inference run for a cursor.
/// </summary>
public sealed class UiInferenceRunSummary
{
    public string RunId { get; init; } = "";
    public string Instruction { get; init; }
    public DateTime StartedAt { get; init; }
    public string Status { get; init; } = "Active";
    public string? Synthesis { get; init; }
    public string? Error { get; init; }
    public int ToolCallCount { get; init; }
    public int InputTokens { get; init; }
    public int OutputTokens { get; init; }
    /// <summary>
    /// Stored on its own; nothing here derives it from InputTokens and OutputTokens.
    /// </summary>
    public int TokensUsed { get; init; }
}
