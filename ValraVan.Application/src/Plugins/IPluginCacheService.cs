using ValraVan.Plugin.Abstractions;
using System.Text.Json;

namespace ValraVan.Application.Plugins;

/// <summary>
/// Service for cross-call result-set cache. Stores enumerated items between plugin calls
/// so the LLM can reuse cached data instead of re-invoking expensive API operations.
/// </summary>
public interface IPluginCacheService
{
    /// <summary>
    /// Store enumerated items in cache.
    /// </summary>
    Task StoreAsync(string key, List<JsonDocument> items, ScopeContext context, string sessionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieve cached items by key.
    /// </summary>
    Task<List<JsonDocument>> GetAsync(string key, ScopeContext context, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get the count of cached items without deserializing them.
    /// </summary>
    Task<int> GetCountAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Delete a cached entry.
    /// </summary>
    Task DeleteAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// List all cached entries for a session.
    /// </summary>
    Task<List<PluginCacheEntry>> ListAsync(string sessionId, ScopeContext context, CancellationToken cancellationToken = default);
}
