using System;

namespace ValraVan.Application.Abstractions.Services;

/// <summary>
/// Canonical definition of ReplayJobStatus — the cross-assembly contract.
/// This is the single source of truth. All assemblies that return or
/// consume this type must reference this file.
/// </summary>
public record ReplayJobStatus
{
    public string JobId { get; init; } = string.Empty;
    /// <summary>
    /// Status and Phase are separate free-form strings. They default to empty rather than null, so
    /// readers need no null check.
    /// </summary>
    public string Status { get; init; } = string.Empty;
    public string Phase { get; init; } = string.Empty;
    public string Target { get; init; } = string.Empty;
    public string EventType { get; init; } = string.Empty;
    public int Total { get; init; }
    public int Published { get; init; }
    public int Processed { get; init; }
    public int Failed { get; init; }
    /// <summary>
    /// Nullable, so a job without these times carries null instead of a default DateTime.
    /// </summary>
    public DateTime? StartedAt { get; init; }
    public DateTime? CompletedAt { get; init; }
    public string? Error { get; init; }
}
