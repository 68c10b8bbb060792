/*
 * Holds one heartbeat signal: the sending agent, when it was sent and an interval in milliseconds,
 * all fixed once initialised.
 */
#pragma warning disable CS8618 // init-only properties set by source generator or JSON deserialization
using System;

namespace ValraVan.UI.Abstractions.Models;

/// <summary>TempLeader heartbeat signal.</summary>
public sealed class UiFocusHeartbeatData
{
    public string AgentId { get; init; } = "";
    public DateTime Timestamp { get; init; }
    public int IntervalMs { get; init; }
}
