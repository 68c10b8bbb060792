using ValraVan.Application.Abstractions;

namespace ValraVan.Infrastructure.Stores;

/// <summary>
/// Chooses an idle agent (of at least the required role) for a provider. Preference order:
///  1) one of the requester's own agents for that provider,
///  2) a borrowable agent of another user for that provider,
///  3) any agent for that provider,
///  4) otherwise an ACP agent.
/// Excluded agents are only chosen when no other agent of the same step is left.
/// </summary>
public class AgentSelectionStrategy : IAgentSelectionStrategy
{
    private readonly IAgentRegistry _registry;

    public AgentSelectionStrategy(IAgentRegistry registry)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
    }

    /// <summary>
    /// Returns null only when no idle, role-qualified agent matches the provider and none is of
    /// kind "acp". Steps 1 and 2 run only when a requester is given; an excluded agent wins a step
    /// only if every other agent of that step is excluded too.
    /// </summary>
    public async Task<AgentCard?> SelectAsync(
        string providerId,
        CapabilityRole? requiredRole = null,
        IReadOnlySet<string>? excludeAgentIds = null,
        string? requesterUserId = null,
        CancellationToken ct = default)
    {
        // Fetches every available agent regardless of role; the role filter is applied locally by
        // eligible so that each step sees the same candidate set.
        var available = await _registry.GetAvailableAsync(userId: null, ct).ConfigureAwait(false);
        excludeAgentIds ??= new HashSet<string>();

        // The Equals test is already covered by Contains, so any agent whose name contains the
        // provider id, ignoring case, counts as a match; "gpt" matches "gpt-4" and "my-gpt".
        bool matchesProvider(AgentCard a) =>
            a.Name.Equals(providerId, StringComparison.OrdinalIgnoreCase) ||
            a.Name.Contains(providerId, StringComparison.OrdinalIgnoreCase);

        // Roles are compared by their ordinal order, so a higher role also satisfies a lower
        // requirement.
        bool eligible(AgentCard a) =>
            a.Status == AgentStatus.Available &&
            (!requiredRole.HasValue || a.Role >= requiredRole.Value);

        var candidates = available.Where(eligible).ToList();

        if (!string.IsNullOrEmpty(requesterUserId))
        {
            // The requester's own agents first; excluded ones go last.
            var first = candidates
                .Where(a => string.Equals(a.UserId, requesterUserId, StringComparison.OrdinalIgnoreCase) &&
                            matchesProvider(a))
                .OrderBy(a => excludeAgentIds.Contains(a.AgentId) ? 1 : 0)
                .ThenBy(a => a.TierWeight)
                .FirstOrDefault();
            if (first != null) return first;

            // Then borrowable agents of other users, unless the per-agent override forbids it.
            var cross = candidates
                .Where(a => !string.Equals(a.UserId, requesterUserId, StringComparison.OrdinalIgnoreCase) &&
                            a.Borrowable &&
                            (a.BorrowableOverride ?? true) &&
                            matchesProvider(a))
                .OrderBy(a => excludeAgentIds.Contains(a.AgentId) ? 1 : 0)
                .ThenBy(a => a.TierWeight)
                .FirstOrDefault();
            if (cross != null) return cross;
        }

        // Any agent of that provider; an excluded one only if nothing else matches.
        AgentCard? fallback = null;
        // Keeps the registry's order here, unlike the steps above, which sort by TierWeight.
        foreach (var agent in candidates.Where(matchesProvider))
        {
            if (!excludeAgentIds.Contains(agent.AgentId))
                return agent;
            fallback ??= agent;
        }
        if (fallback != null) return fallback;

        // Last resort: an ACP agent, preferring one that is not excluded.
        return candidates.FirstOrDefault(a =>
                   a.Kind.Equals("acp", StringComparison.OrdinalIgnoreCase) &&
                   !excludeAgentIds.Contains(a.AgentId))
               ?? candidates.FirstOrDefault(a =>
                   a.Kind.Equals("acp", StringComparison.OrdinalIgnoreCase));
    }
}
