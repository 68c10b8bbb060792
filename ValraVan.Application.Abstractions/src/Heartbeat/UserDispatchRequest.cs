namespace ValraVan.Application.Abstractions.Heartbeat;

/// <summary>
/// One fire-and-forget dispatch of a prompt to a user's configured agent, requested by an open
/// <c>HumanAttention</c> row.
/// </summary>
public sealed record UserDispatchRequest
{
    /// <summary>
    /// All five members are required at construction. Record equality compares every member, so two
    /// requests that differ only in Prompt are unequal.
    /// </summary>
    public required string TenantId { get; init; }

    /// <summary>The directly-targetable IAM user id, NEVER the non-addressable storage userKey.</summary>
    public required string UserId { get; init; }

    /// <summary>The user's configured agent id the prompt targets.</summary>
    public required string AgentId { get; init; }

    /// <summary>The HumanAttention row that drove the dispatch — for logging/correlation only.</summary>
    public required Guid InboxItemId { get; init; }

    /// <summary>The exact prompt text to hand the agent.</summary>
    public required string Prompt { get; init; }
}
