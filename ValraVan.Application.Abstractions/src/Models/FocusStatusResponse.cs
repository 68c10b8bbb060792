/*
 * Carries a status snapshot for one focus key, gathering mode, leader IDs, tasks, cursors, vote
 * counts, audit entries, heartbeat and timing into one record.
 */
using System.Collections.Generic;

namespace ValraVan.Application.Abstractions.Models;

/// <summary>
/// The first thirteen parameters are required. The last seven default to null, so callers may leave
/// them out. Record equality compares the list and dictionary members by reference, not by their
/// contents.
/// </summary>
public record FocusStatusResponse(
    string FocusKey,
    string Mode,
    string? SceneSetterId,
    string? TempLeaderId,
    FocusTaskListData Tasks,
    List<FocusCursorData> Cursors,
    Dictionary<string, int> VoteSummary,
    long AuditCount,
    IReadOnlyList<FocusAuditEntry> RecentAudit,
    FocusHeartbeatData? Heartbeat,
    string? QuorumStatus,
    string? HandoffSummary,
    long DurationMs,
    Dictionary<string, IReadOnlyList<InferenceEventEntry>>? InferenceStreams = null,
    Dictionary<string, IReadOnlyList<InferenceRunSummary>>? Runs = null,
    IReadOnlyList<FocusMemoryEntry>? Memories = null,
    int? MemoryCount = null,
    string? CommitStatus = null,
    string? ParentSnapshotId = null,
    object? ChangesSummary = null);
