/*
 * Request and response records for focus-chain and focus-commit operations; each request names its
 * operation in Op, and each response reports Status plus whichever optional results apply.
 */
using ValraVan.Application.Abstractions;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>
/// ImportMemories and HardLinkExperiences default to true, so callers must pass false explicitly to
/// turn them off.
/// </summary>
public record FocusChainRequest(
    string Op,
    string FocusKey,
    string? ParentSnapshotId = null,
    string? SourceSnapshotId = null,
    bool ImportMemories = true,
    bool HardLinkExperiences = true,
    string[]? ExperienceFilter = null);

public record FocusChainResponse(
    string Status,
    string? Message = null,
    IReadOnlyList<FocusCommitSummary>? Chain = null);

/// <summary>
/// Only Op is required; Count defaults to 50.
/// </summary>
public record FocusCommitToolRequest(
    string Op,
    string? FocusKey = null,
    string? CommittedBy = null,
    string? Summary = null,
    bool LandExperiences = true,
    bool PurgeWorkingData = true,
    int Count = 50);

/// <summary>
/// Unset result fields stay null.
/// </summary>
public record FocusCommitToolResponse(
    string Status,
    string? Message = null,
    FocusCommitResult? CommitResult = null,
    FocusCommitSnapshot? Snapshot = null,
    IReadOnlyList<FocusCommitSummary>? Committed = null);
