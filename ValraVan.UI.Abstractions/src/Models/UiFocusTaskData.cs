/*
 * Describes one task in a task list; every property is init-only and Status starts as "Pending".
 */
#pragma warning disable CS8618 // init-only property set by source generator / JSON deserialization
using System;

namespace ValraVan.UI.Abstractions.Models;

/// <summary>A task within the task list.</summary>
public sealed class UiFocusTaskData
{
    public string Description { get; init; } = "";
    /// <summary>
    /// Has no default, so it stays null unless initialised, despite its non-nullable type.
    /// </summary>
    public string Expertise { get; init; }
    public string Status { get; init; } = "Pending";
    public string? ClaimedBy { get; init; }
    public DateTime? ClaimedAt { get; init; }
    public DateTime? CompletedAt { get; init; }
    public int? Phase { get; init; }
}
