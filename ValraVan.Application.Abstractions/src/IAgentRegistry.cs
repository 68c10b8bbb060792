/*
 * Agents are registered and unregistered here and looked up by id, user, skill, workstation or
 * availability, while status, busy or available state, heartbeat, borrowability and friendly name
 * are each updated by agent id; list queries return read-only lists of agent cards.
 */
namespace ValraVan.Application.Abstractions;

/// <summary>
/// Registry of agents: registration, lookup by user/skill/workstation, availability and status.
/// </summary>
public interface IAgentRegistry
{
    Task<AgentCard> RegisterAsync(AgentRegistration registration, CancellationToken ct = default);
    /// <summary>
    /// Removal takes the owning user id alongside the agent id, not the agent id alone.
    /// </summary>
    Task UnregisterAsync(string agentId, string userId, CancellationToken ct = default);
    Task<AgentCard> GetAsync(string agentId, CancellationToken ct = default);
    Task<IReadOnlyList<AgentCard>> GetByUserAsync(string userId, CancellationToken ct = default);
    Task<IReadOnlyList<AgentCard>> GetBySkillAsync(string skill, CancellationToken ct = default);
    /// <summary>
    /// userId defaults to null, so callers can query availability without naming a user.
    /// </summary>
    Task<IReadOnlyList<AgentCard>> GetAvailableAsync(string userId = null, CancellationToken ct = default);
    Task<IReadOnlyList<AgentCard>> GetAvailableBySkillAsync(string skill, string userId = null, CancellationToken ct = default);
    Task UpdateStatusAsync(string agentId, AgentStatus status, CancellationToken ct = default);
    /// <summary>
    /// Marking busy passes a focus key and task id along, while the matching SetAvailableAsync
    /// takes only the agent id.
    /// </summary>
    Task SetBusyAsync(string agentId, string focusKey, string taskId, CancellationToken ct = default);
    Task SetAvailableAsync(string agentId, CancellationToken ct = default);
    Task RecordHeartbeatAsync(string agentId, CancellationToken ct = default);
    /// <summary>
    /// The borrowable flag and its usage quota travel together in one call.
    /// </summary>
    Task UpdateBorrowableAsync(string agentId, bool borrowable, AgentUsageQuota usageQuota, CancellationToken ct = default);
    Task UpdateFriendlyNameAsync(string agentId, string friendlyName, CancellationToken ct = default);
    Task<IReadOnlyList<AgentCard>> GetByWorkstationAsync(string workstationName, CancellationToken ct = default);
    Task<IReadOnlyList<AgentCard>> GetAllAsync(CancellationToken ct = default);
}
