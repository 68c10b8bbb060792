using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// Aggregate status response for a single FocusContext.
/// </summary>
public sealed class UiFocusStatusResponse
{
    /// <summary>e.g. "CLASSIC" or "ASYNC"</summary>
    public string? Mode { get; init; }

    /// <summary>Coordinator agent ID for ASYNC mode.</summary>
    public string? SceneSetterId { get; init; }

    /// <summary>Promoted TempLeader agent ID, if any.</summary>
    public string? TempLeaderId { get; init; }

    /// <summary>Task list snapshot.</summary>
    public UiFocusTaskListData? Tasks { get; init; }

    /// <summary>Active cursors with their findings.</summary>
    public List<UiFocusCursorData>? Cursors { get; init; }

    /// <summary>Vote totals by finding ID: findingId → score.</summary>
    public Dictionary<string, int>? VoteSummary { get; init; }

    /// <summary>Total number of audit events.</summary>
    public long AuditCount { get; init; }

    /// <summary>Tail of the audit log.</summary>
    public IReadOnlyList<UiFocusAuditEntry>? RecentAudit { get; init; }

    /// <summary>Latest heartbeat from TempLeader (ASYNC mode).</summary>
    public UiFocusHeartbeatData? Heartbeat { get; init; }

    /// <summary>Handoff summary for TempLeader succession, if promoted.</summary>
    public string? HandoffSummary { get; init; }

    /// <summary>
    /// Key identifying this focus context.
    /// Equals Expertise for cursor-sourced focuses; predefined constant for standard workstreams.
    /// </summary>
    public string FocusKey { get; init; } = "";

    /// <summary>
    /// Per-cursor inference event history for inspection.
    /// Keyed by AgentId.
    /// </summary>
    public Dictionary<string, IReadOnlyList<UiInferenceEventEntry>>? InferenceStreams { get; init; }

    /// <summary>
    /// Per-cursor inference run history.
    /// Keyed by AgentId.
    /// </summary>
    public Dictionary<string, IReadOnlyList<UiInferenceRunSummary>>? Runs { get; init; }
}
