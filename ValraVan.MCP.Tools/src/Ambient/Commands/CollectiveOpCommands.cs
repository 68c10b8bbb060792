/*
 * Immutable records for launching, approving members of, and querying a collective operation;
 * every response carries the same tenant, status and outcome counts.
 */
using System;
using System.Collections.Generic;
namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;
public record CollectiveOpLaunchResponse(string OperationId, string TenantId, string Status, int Total, int Achieved, int Diverged, int Failed, double AchievedFraction);
/// <summary>
/// FormInput defaults to null, so callers may omit it.
/// </summary>
public record CollectiveOpApproveRequest(string OperationId, IReadOnlyList<string> MemberIds, string? FormInput = null);
public record CollectiveOpApproveResponse(string OperationId, string TenantId, string Status, int Total, int Achieved, int Diverged, int Failed, double AchievedFraction);
public record CollectiveOpStatusRequest(string OperationId);
/// <summary>
/// Only the status response has breach and stall times, and both default to null.
/// </summary>
public record CollectiveOpStatusResponse(string OperationId, string TenantId, string Status, int Total, int Achieved, int Diverged, int Failed, double AchievedFraction, DateTimeOffset? SlaBreachedAt = null, DateTimeOffset? StalledAt = null);
