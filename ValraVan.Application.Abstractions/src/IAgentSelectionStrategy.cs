namespace ValraVan.Application.Abstractions;

/// <summary>
/// Picks an agent for a provider, optionally constrained by role, exclusions and requester.
/// </summary>
public interface IAgentSelectionStrategy
{
    /// <summary>
    /// Null arguments leave that constraint off; excludeAgentIds lets a retry skip agents that
    /// already failed.
    /// </summary>
    Task<AgentCard> SelectAsync(
        string providerId,
        CapabilityRole? requiredRole = null,
        IReadOnlySet<string> excludeAgentIds = null,
        string requesterUserId = null,
        CancellationToken ct = default);
}
