using System.Collections.Concurrent;
using ValraVan.MCP.Infrastructure;
using ValraVan.Workflow.Abstractions;
using ValraVan.UI.Abstractions;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>
/// Token summary for status responses.
/// </summary>
public record WorkflowTokenItem(
    long TokenId,
    string Node,
    string Scope,
    bool Suspended,
    string SuspendedRequestId);

/// <summary>
/// Response for workflow.get.
/// </summary>
public record WorkflowGetResponse(
    string WorkflowId,
    string DefinitionKey,
    int DefinitionVersion,
    string Status,
    DateTime StartedAt,
    DateTime LastEventAt,
    string? FailureReason,
    IReadOnlyList<WorkflowTokenItem> Tokens,
    IReadOnlyDictionary<string, string> Participants);

/// <summary>
/// Response for workflow.rebuild-projection.
/// </summary>
public record WorkflowRebuildResponse(int Projected, int Missing);

/// <summary>
/// Manifest-shaped request payload for workflow.start.
/// </summary>
public record WorkflowStartRequestDto(
    string DefinitionKey,
    string? Subject,
    string? Reason);

/// <summary>
/// Response for workflow.start.
/// </summary>
public record WorkflowStartResponse(
    string WorkflowId,
    int DefinitionVersion,
    bool AlreadyExisted);
