namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>Request for agent_pool: Op is lease, release, reclaim, credits, pool or policy.</summary>
public record AgentPoolRequest(
    string Op,
    string? UserId = null,
    string? FocusKey = null,
    string? MinRole = null,
    string? PreferredKind = null,
    string? TaskDescription = null,
    string? LeaseId = null,
    string? AgentId = null);

/// <summary>Response for agent_pool_lease.</summary>
public record AgentPoolLeaseResponse(
    string Status,
    string LeaseId,
    string AgentId,
    decimal TierWeight,
    decimal CreditsRemaining);
