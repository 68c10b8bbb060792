/*
 * Holds one audit trail record with init-only properties, so it is fixed once built; AgentId and
 * Action default to empty strings.
 */
#pragma warning disable CS8618 // init-only properties set by source generator or JSON deserialization
using System;

namespace ValraVan.UI.Abstractions.Models;

/// <summary>Audit trail entry.</summary>
public sealed class UiFocusAuditEntry
{
    public string AgentId { get; init; } = "";
    public string Action { get; init; } = "";
    public DateTime Timestamp { get; init; }
    public string? Details { get; init; }
}
