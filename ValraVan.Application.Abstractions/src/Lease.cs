#if !NETSTANDARD2_1
#nullable enable
#endif
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ValraVan.Application.Abstractions;

public enum AgentStatus
{
    Online,
    Offline,
    Busy,
    Degraded,
    Retired,
    Available,
    Connected
}

public enum FocusTier
{
    Cache = 0,
    Memory = 1,
    Experience = 2,
}

/// <summary>Manages credits and agent leases for the agent pool.
/// Implementations provide the persistence layer (DB, file, in-memory);
/// this interface defines the contract.</summary>
public interface IAgentCreditLedger
{
    /// <summary>Get a user's total, reserved, and available credits.</summary>
    Task<CreditStatus> GetCreditsAsync(string userId, CancellationToken ct = default);
    /// <summary>Atomically reserve credits and return a lease for an agent.
    /// Returns rejected result if insufficient credits or no agent available.</summary>
    Task<LeaseResult> TrySpendAndLeaseAsync(
        string userId,
        string agentId,
        decimal tierWeight,
        string focusKey,
        int timeoutSeconds,
        CancellationToken ct = default);
    /// <summary>Release a lease and return unused credits to the user.</summary>
    Task ReleaseLeaseAsync(string leaseId, string userId, CancellationToken ct = default);
    /// <summary>Mark an agent for graceful reclaim — current task continues, next pick blocked by others.</summary>
    Task SetReclaimAsync(string agentId, string ownerUserId, int reclaimTtlSeconds = 300, CancellationToken ct = default);
    /// <summary>Check and clear the reclaim flag for an agent. Returns the flagging owner's userId, or null.</summary>
    Task<string?> CheckAndClearReclaimAsync(string agentId, CancellationToken ct = default);
    /// <summary>Get a lease's details by its ID.</summary>
    Task<LeaseRecord?> GetLeaseAsync(string leaseId, CancellationToken ct = default);
    /// <summary>Get all active (non-expired, non-released) leases for a user.</summary>
    Task<IReadOnlyList<LeaseRecord>> GetActiveLeasesByUserAsync(string userId, CancellationToken ct = default);
    /// <summary>Get the current lease ID for an agent, or null if no active lease.</summary>
    Task<string?> GetLeaseIdByAgentAsync(string agentId, CancellationToken ct = default);
}

/// <summary>Schedules agents for leases with credit reservation.
/// Manages a pool of agents and handles the full lease lifecycle including
/// automatic credit reservation, expiry, and reclaim.</summary>
public interface IAgentPoolScheduler
{
    /// <summary>Request a lease for an agent — reserves credits and selects the best available agent.</summary>
    Task<LeaseResult> RequestLeaseAsync(LeaseRequest request, CancellationToken ct = default);
    /// <summary>Release a lease and return unused credits.</summary>
    Task ReleaseLeaseAsync(string leaseId, string userId, CancellationToken ct = default);
    /// <summary>Gracefully reclaim an agent — current task continues but new picks are blocked.</summary>
    Task<LeaseResult> ReclaimAgentAsync(string agentId, string ownerUserId, CancellationToken ct = default);
    /// <summary>Get a user's credit balance (total, reserved, available).</summary>
    Task<CreditStatus> GetCreditsAsync(string userId, CancellationToken ct = default);
    /// <summary>Get pool status (total agents, online, leased, available).</summary>
    Task<PoolStatus> GetPoolStatusAsync(CancellationToken ct = default);
}
