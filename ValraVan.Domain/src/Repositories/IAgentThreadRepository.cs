using ValraVan.SharedKernel;
using ValraVan.Domain.Entities;

namespace ValraVan.Domain.Repositories;

/// <summary>
/// Interface for AgentThread repository operations.
/// </summary>
public interface IAgentThreadRepository
{
    /// <summary>
    /// Adds a new agent thread to the repository.
    /// </summary>
    Task<AgentThread> AddAsync(AgentThread entity, CancellationToken cancellationToken = default);

    /// <summary>
    /// Saves a new or existing agent thread.
    /// </summary>
    Task<AgentThread> SaveAsync(AgentThread entity, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets an agent thread by its unique ID.
    /// </summary>
    Task<AgentThread?> GetByIdAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates an existing agent thread.
    /// </summary>
    Task<AgentThread> UpdateAsync(AgentThread entity, CancellationToken cancellationToken = default);

    /// <summary>
    /// Finds an active agent thread by agent session ID.
    /// </summary>
    Task<IEnumerable<AgentThread>> FindActiveBySessionIdAsync(string agentSessionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Finds all active agent threads, optionally filtered by project path.
    /// </summary>
    Task<IEnumerable<AgentThread>> FindActiveAsync(string? projectPath = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Searches agent threads with pagination and multiple filtering options.
    /// </summary>
    Task<PagedResult<AgentThread>> SearchPagedAsync(
        int page,
        int pageSize,
        string? agentType = null,
        ThreadStatus? status = null,
        string? projectPath = null,
        int? lastHours = null,
        CancellationToken cancellationToken = default);
}
