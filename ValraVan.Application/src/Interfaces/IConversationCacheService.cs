using ValraVan.Application.DTOs;
using ValraVan.SharedKernel;

namespace ValraVan.Application.Interfaces;

/// <summary>
/// Interface for conversation cache service
/// Provides ephemeral caching for AI-to-AI communication
/// </summary>
public interface IConversationCacheService
{
    /// <summary>
    /// Stores a value in conversation cache with TTL
    /// </summary>
    Task SetAsync(string conversationId, string agentId, string key, string value, int ttlSeconds = 3600, string dataType = "context", CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves a value from conversation cache
    /// </summary>
    Task<Result<string>> GetAsync(string conversationId, string key, bool extendTtl = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets all cache entries for a conversation
    /// </summary>
    Task<Dictionary<string, string>> GetAllAsync(string conversationId, bool excludeExpired = true, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a cache entry
    /// </summary>
    Task DeleteAsync(string conversationId, string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Clears all cache entries for a conversation
    /// </summary>
    Task ClearConversationAsync(string conversationId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes expired cache entries
    /// </summary>
    Task<int> CleanupExpiredAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets cache statistics
    /// </summary>
    Task<CacheStatistics> GetStatisticsAsync(string? conversationId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Promotes a conversation cache entry to a permanent Experience
    /// </summary>
    Task<Result<ExperienceDto>> PromoteToExperienceAsync(string conversationId, string cacheKey, PromoteToExperienceRequest request, CancellationToken cancellationToken = default);
}
