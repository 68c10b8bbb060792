/*
 * Init-only class with a replay job's identifier, status, target, event type and processed and
 * total counts.
 */
using System;

namespace ValraVan.Application.Abstractions.Services;

public class ReplayJobSummary
{
    public string JobId { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string Target { get; init; } = string.Empty;
    public string EventType { get; init; } = string.Empty;
    public int Total { get; init; }
    public int Processed { get; init; }
    /// <summary>
    /// The strings default to empty, so only this start time can be null.
    /// </summary>
    public DateTime? StartedAt { get; init; }
}
