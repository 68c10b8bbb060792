using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

// ===================================================================
// workflow_list: read-only enumeration of workflow instances, with
// status + definition + node filters and offset/limit paging.
// ===================================================================

public record WorkflowListRequest(
    ///<summary>
    /// Optional. When set, only workflow instances of this
    /// definition are returned. The definition id is the
    /// `WorkflowDefinition.Id` field (e.g. "loan-application-v1").
    ///</summary>
    string? DefinitionKey,
    ///<summary>
    /// Optional. When set, only workflow instances in this status
    /// are returned: "Running" / "Suspended" / "Completed" /
    /// "Failed" / "Terminated" / "WaitingState".
    ///</summary>
    string? Status,
    ///<summary>
    /// Optional. When set, only workflow instances that have a
    /// token currently-located at this node are returned.
    ///</summary>
    string? Node,
    ///<summary>Page size; default 100.</summary>
    [property: DefaultValue(100)] int Limit,
    ///<summary>Starting offset for pagination.</summary>
    [property: DefaultValue(0)] int Offset);

/// <summary>
/// One entry per workflow instance in a workflow_list page. FailureReason is the only nullable
/// member, so every other field is always present on an item. Nodes is a list, so one item can
/// report several current steps.
/// </summary>
public record WorkflowListItem(
    string WorkflowId,
    string DefinitionKey,
    int DefinitionVersion,
    string Status,
    int TokenCount,
    int SuspendedCount,
    IReadOnlyList<string> Nodes,
    DateTime StartedAt,
    DateTime LastEventAt,
    string? FailureReason);

/// <summary>
/// One page of workflow_list results. The next page starts at Offset plus the number of Cases; for
/// example, Offset 100 with 100 items gives 200.
/// </summary>
public record WorkflowListResponse(
    int Total,
    int Offset,
    IReadOnlyList<WorkflowListItem> Cases);

// ===================================================================
// workflow_get: read of one workflow instance by id. Companion to
// `workflow_list`.
// ===================================================================

public record WorkflowGetRequest(
    ///<summary>Required. The workflow instance id (e.g. "wfl-1").</summary>
    string WorkflowId);
