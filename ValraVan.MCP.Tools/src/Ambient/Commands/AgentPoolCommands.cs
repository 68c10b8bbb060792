using System;
using System.Collections.Generic;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

#region Response DTOs

/// <summary>Response for agent_pool_release.</summary>
public record AgentPoolReleaseResponse(
    string Status,
    string Message);

/// <summary>Response for agent_pool_reclaim.</summary>
public record AgentPoolReclaimResponse(
    string Status,
    string? AgentId,
    string? Error);

/// <summary>Response for agent_pool_credits.</summary>
public record AgentPoolCreditsResponse(
    string Status,
    decimal Used,
    decimal Remaining,
    decimal Budget,
    DateTime? WindowExpiresAt,
    IReadOnlyList<ValraVan.Application.Abstractions.LeaseRecord> ActiveLeases);

/// <summary>Response for agent_pool_pool.</summary>
public record AgentPoolPoolResponse(
    string Status,
    int Available,
    int Borrowed,
    int ApiActive,
    int ApiPoolSize,
    IReadOnlyList<ValraVan.Application.Abstractions.PoolAgentSummary> Agents);

/// <summary>Response for agent_pool_policy.</summary>
public record AgentPoolPolicyResponse(
    string Status,
    decimal Budget,
    int WindowSeconds,
    int MaxConcurrentBorrows,
    int ApiPoolSize,
    Dictionary<string, ValraVan.Application.Abstractions.AgentTierMapping> TierMappings);

#endregion
