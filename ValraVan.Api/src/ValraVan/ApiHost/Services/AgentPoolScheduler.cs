/*
 * Leases pool agents to users, keeping all lease and agent state in the agent registry and the
 * credit ledger. A lease request first checks the user's open lease count. It then takes available
 * agents that are borrowable, meet the role and match any preferred kind, orders them cheapest
 * first, and skips any that already hold a lease. Next it asks the ledger to spend the agent's
 * weight and open the lease, and the registry then marks that agent busy. Release reads the lease
 * to learn its agent before ending it. Reclaim is limited to the agent's owner, and pool status
 * joins registry agents with their ledger leases.
 */
using Microsoft.Extensions.Options;
using ValraVan.Application.Abstractions;

namespace ValraVan.Api.Services;

/// <summary>
/// Leases pool agents against credits: a request takes the cheapest available, borrowable agent
/// that meets the role (and kind, when asked) and is not leased already, spending its tier weight
/// from the borrower's budget through the credit ledger. A borrower holds at most
/// <c>AgentTiers:MaxConcurrentBorrows</c> leases at once; a lease lasts <c>WindowSeconds</c>.
/// </summary>
public sealed class AgentPoolScheduler : IAgentPoolScheduler
{
    private readonly IAgentRegistry _registry;
    private readonly IAgentCreditLedger _ledger;
    private readonly AgentTierOptions _tiers;
    private readonly ILogger<AgentPoolScheduler> _logger;

    public AgentPoolScheduler(IAgentRegistry registry, IAgentCreditLedger ledger, IOptions<AgentTierOptions> tiers, ILogger<AgentPoolScheduler> logger)
    {
        _registry = registry;
        _ledger = ledger;
        // Options are read once here, so a changed limit or window is not seen by this instance.
        _tiers = tiers.Value;
        _logger = logger;
    }

    public async Task<LeaseResult> RequestLeaseAsync(LeaseRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var active = await _ledger.GetActiveLeasesByUserAsync(request.UserId, ct).ConfigureAwait(false);
        // With a limit of 2, a user holding 2 leases is refused before any agent is looked at.
        if (active.Count >= _tiers.MaxConcurrentBorrows)
            return new LeaseResult(false, Error: $"At most {_tiers.MaxConcurrentBorrows} concurrent borrows are allowed.");

        // An agent with weight 1 is tried before one with 2.5 whatever their ids; equal weights
        // fall back to ordinal agent id order.
        var candidates = (await _registry.GetAvailableAsync(ct: ct).ConfigureAwait(false))
            .Where(a => a.Borrowable && a.Role >= request.MinRole
                        && (request.PreferredKind is null || string.Equals(a.Kind, request.PreferredKind, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(WeightOf)
            .ThenBy(a => a.AgentId, StringComparer.Ordinal);

        foreach (var agent in candidates)
        {
            // A lease id in the ledger rules an agent out even when the registry lists it as
            // available.
            if (await _ledger.GetLeaseIdByAgentAsync(agent.AgentId, ct).ConfigureAwait(false) is not null) continue;

            var result = await _ledger.TrySpendAndLeaseAsync(
                request.UserId, agent.AgentId, WeightOf(agent), request.FocusKey, _tiers.WindowSeconds, ct).ConfigureAwait(false);
            // A refused spend ends the request with the ledger's result; later candidates are not
            // tried.
            if (!result.Success) return result;

            // Only a successful spend marks the agent busy; a missing lease id is passed as the
            // empty string.
            await _registry.SetBusyAsync(agent.AgentId, request.FocusKey, result.LeaseId ?? string.Empty, ct).ConfigureAwait(false);
            _logger.LogInformation("Leased agent {AgentId} to {UserId} (lease {LeaseId})", agent.AgentId, request.UserId, result.LeaseId);
            return result;
        }

        return new LeaseResult(false, Error: "No agent in the pool is available for this request.");
    }

    public async Task ReleaseLeaseAsync(string leaseId, string userId, CancellationToken ct = default)
    {
        // The lease is read before release because its agent id is needed afterwards; when no
        // lease is found, release still goes to the ledger and the registry is left alone.
        var lease = await _ledger.GetLeaseAsync(leaseId, ct).ConfigureAwait(false);
        await _ledger.ReleaseLeaseAsync(leaseId, userId, ct).ConfigureAwait(false);
        if (lease is not null) await _registry.SetAvailableAsync(lease.AgentId, ct).ConfigureAwait(false);
    }

    public async Task<LeaseResult> ReclaimAgentAsync(string agentId, string ownerUserId, CancellationToken ct = default)
    {
        var agent = await _registry.GetAsync(agentId, ct).ConfigureAwait(false);
        if (agent is null) return new LeaseResult(false, AgentId: agentId, Error: $"Agent '{agentId}' is not registered.");
        if (!string.Equals(agent.UserId, ownerUserId, StringComparison.Ordinal))
            return new LeaseResult(false, AgentId: agentId, Error: "Only the agent's owner can reclaim it.");

        // Reclaim only marks the agent in the ledger; the current lease is not ended here, and its
        // id, or null, is returned.
        await _ledger.SetReclaimAsync(agentId, ownerUserId, ct: ct).ConfigureAwait(false);
        return new LeaseResult(true, LeaseId: await _ledger.GetLeaseIdByAgentAsync(agentId, ct).ConfigureAwait(false), AgentId: agentId);
    }

    public Task<CreditStatus> GetCreditsAsync(string userId, CancellationToken ct = default) => _ledger.GetCreditsAsync(userId, ct);

    public async Task<PoolStatus> GetPoolStatusAsync(CancellationToken ct = default)
    {
        var agents = await _registry.GetAllAsync(ct).ConfigureAwait(false);
        var summaries = new List<PoolAgentSummary>(agents.Count);
        var borrowed = 0;
        foreach (var agent in agents)
        {
            var leaseId = await _ledger.GetLeaseIdByAgentAsync(agent.AgentId, ct).ConfigureAwait(false);
            var lease = leaseId is null ? null : await _ledger.GetLeaseAsync(leaseId, ct).ConfigureAwait(false);
            if (lease is not null) borrowed++;
            summaries.Add(new PoolAgentSummary(agent.AgentId, agent.Kind, WeightOf(agent), agent.Role.ToString(),
                agent.Status.ToString(), agent.Borrowable, lease?.BorrowerId));
        }

        // Borrowed counts leases on agents of any status, so this can go negative: 1 available
        // borrowable agent with 3 leased gives -2, reported as 0 below.
        var available = agents.Count(a => a.Status == AgentStatus.Available && a.Borrowable) - borrowed;
        // Kind must be exactly "api", compared case-sensitively.
        var apiActive = agents.Count(a => a.Kind == "api" && a.Status is AgentStatus.Busy);
        return new PoolStatus(Math.Max(0, available), borrowed, apiActive, _tiers.ApiPoolSize, summaries);
    }

    /// <summary>The agent's own tier weight, else its kind's configured weight, else 1.</summary>
    private decimal WeightOf(AgentCard agent)
        => agent.TierWeight > 0 ? agent.TierWeight
            : _tiers.Mappings.TryGetValue(agent.Kind, out var mapping) ? mapping.Weight
            : 1.0M;
}
