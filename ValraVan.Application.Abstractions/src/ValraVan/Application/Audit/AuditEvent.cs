using System;
using System.Collections.Generic;

namespace ValraVan.Application.Audit;

/// <summary>
/// Minimal audit-event model. Listeners (MongoDB store, syslog, OTel, etc.) pattern-match
/// on <see cref="Action"/> + <see cref="ResourceType"/> to file the event appropriately.
///
/// Actor: who did it. [AgentId] for agent writes, [UserId] for user writes, "system" for
/// kernel-driven housekeeping.
///
/// Kept deliberately small — adding new properties should come with a named need.
/// </summary>
public class AuditEvent
{
    /// <summary>Unique id for the event (random guid-ish string for now).</summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N")[..16];

    /// <summary>
    /// Action, ActorId and ResourceType are required, so any object initializer that leaves one of
    /// them out fails to compile.
    /// </summary>
    public required AuditAction Action { get; init; }
    /// <summary>
    /// Not required. If it is never set it holds the enum's zero value, so set it explicitly for
    /// every event.
    /// </summary>
    public AuditOutcome Outcome { get; init; }

    /// <summary>Who did it: agent id, user id, or "system".</summary>
    public required string ActorId { get; init; }

    /// <summary>Agent | User | System.</summary>
    public ActorType ActorType { get; init; }

    public string? TenantId { get; init; }
    public string? SessionId { get; init; }

    /// <summary>"plugin", "toggle", "workflow", "plugin_list_view", "bootstrap_apply", etc.</summary>
    public required string ResourceType { get; init; }

    /// <summary>The specific plugin id / workflow key / etc. that the action targeted.</summary>
    public string? ResourceId { get; init; }

    /// <summary>Which service or plugin emitted the event.</summary>
    public string? Source { get; init; }

    /// <summary>Free-form operation label — "POST /api/plugins/{id}/toggle" is a good example.</summary>
    public string? Operation { get; init; }

    public string? IpAddress { get; init; }
    public string? UserAgent { get; init; }

    /// <summary>Time the audited operation took, in ms. Null for point-in-time events (reads).</summary>
    public long? DurationMs { get; init; }

    /// <summary>Filled only when Outcome == Failure.</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>Per-action payload; shape depends on <see cref="Action"/>.</summary>
    public IDictionary<string, object>? Metadata { get; init; }

    /// <summary>
    /// Defaults to the UTC time the event object is built, not the time it is stored, so create the
    /// event when the operation happens.
    /// </summary>
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;

    /// <summary>Human-readable description of the event for UI display (historically persisted audits).</summary>
    public string? Description { get; init; }
}
