using System;
using System.Text.Json;

namespace ValraVan.Application.Abstractions.Models;

/// <summary>
/// Request to record a decision; each findings category is optional and stays null when omitted.
/// </summary>
public record FocusDecideRequest(
    string FocusKey, string AgentId, string Synthesis,
    string? AcceptedFindings = null, string? DeferredFindings = null, string? DismissedFindings = null);

/// <summary>
/// Request to retrieve the status of a focus session.
/// </summary>
public record FocusStatusRequest(string FocusKey, DateTime? Since = null);

/// <summary>
/// Request to send a heartbeat for a focus session.
/// </summary>
public record FocusHeartbeatRequest(string FocusKey, string AgentId, int IntervalMs = 30000);

public record FocusElectRequest(string FocusKey, string AgentId);

/// <summary>
/// Request for a quorum operation named by Op; Vote may be omitted and then stays null.
/// </summary>
public record FocusQuorumRequest(string FocusKey, string AgentId, string Op, string? Vote = null);

public record FocusPreserveRequest(string FocusKey, string AgentId, string HandoffSummary);
