/*
 * Keeps plugin result sets (lists of JSON documents) in an in-memory dictionary keyed by
 * caller-supplied strings. Each entry is tied to the storing tenant and an optional session, and
 * expires one hour after it is stored. StoreAsync inserts into memory and trims the dictionary at
 * its cap, and when a distributed cache was supplied it also writes a serialized copy there.
 * GetAsync, GetCountAsync and ListAsync read only the in-memory dictionary and skip expired
 * entries. GetAsync and ListAsync also hide entries from other tenants.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using ValraVan.Plugin.Abstractions;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Plugins.Services;

/// <summary>
/// Plugin cache service for session-scoped results with multi-tenant isolation.
/// </summary>
public class PluginCacheService : IPluginCacheService
{
    private readonly IDistributedCache? _distributedCache;
    private readonly ILogger<PluginCacheService> _logger;
    /// <summary>
    /// Shared by every call on this instance; ConcurrentDictionary allows concurrent stores, reads
    /// and removals without an explicit lock.
    /// </summary>
    private readonly ConcurrentDictionary<string, CacheEntry> _cache = new();
    private readonly TimeSpan _defaultExpiration = TimeSpan.FromHours(1);
    private const int MaxCacheEntries = 1000;

    /// <summary>
    /// The distributed cache is optional; without it, StoreAsync and DeleteAsync skip the mirrored
    /// write and removal.
    /// </summary>
    public PluginCacheService(
        ILogger<PluginCacheService> logger,
        IDistributedCache? distributedCache = null)
    {
        _logger = logger;
        _distributedCache = distributedCache;
    }

    public async Task StoreAsync(
        string key,
        List<JsonDocument> items,
        ScopeContext context,
        string? sessionId,
        CancellationToken cancellationToken = default)
    {
        var entry = new CacheEntry
        {
            Key = key,
            Items = items,
            Context = context,
            SessionId = sessionId,
            CreatedAt = DateTime.UtcNow,
            ExpiresAt = DateTime.UtcNow.Add(_defaultExpiration)
        };

        // At 1000 entries, expired ones are purged first, and only if the dictionary is still full
        // is the single entry with the earliest CreatedAt removed.
        if (_cache.Count >= MaxCacheEntries)
        {
            EvictExpiredEntries();
            if (_cache.Count >= MaxCacheEntries)
            {
                var oldest = _cache.MinBy(kvp => kvp.Value.CreatedAt);
                if (oldest.Key is not null) _cache.TryRemove(oldest.Key, out _);
            }
        }

        // An existing entry under the same key is replaced whatever its tenant, and its expiry
        // restarts from now.
        _cache[key] = entry;

        if (_distributedCache is not null)
        {
            try
            {
                // Each JsonDocument is persisted as the raw text of its root element, and the
                // scope is flattened to tenant and project ids.
                var serialized = JsonSerializer.Serialize(new SerializableCacheEntry
                {
                    Key = key,
                    ItemsJson = items.Select(i => i.RootElement.GetRawText()).ToList(),
                    TenantId = context.TenantId,
                    ProjectId = context.ProjectId,
                    SessionId = sessionId,
                    CreatedAt = entry.CreatedAt,
                    ExpiresAt = entry.ExpiresAt
                });

                await _distributedCache.SetStringAsync(
                    $"plugin_cache:{key}",
                    serialized,
                    new DistributedCacheEntryOptions { AbsoluteExpiration = entry.ExpiresAt },
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A failed distributed write is only logged, so the call still succeeds and the
                // in-memory entry stays usable.
                _logger.LogWarning(ex, "Failed to persist cache entry to distributed cache: {Key}", key);
            }
        }

        _logger.LogDebug("Cached {Count} items with key {Key}", items.Count, key);
    }

    public Task<List<JsonDocument>?> GetAsync(
        string key,
        ScopeContext context,
        CancellationToken cancellationToken = default)
    {
        if (_cache.TryGetValue(key, out var entry))
        {
            // Expired entries are removed lazily here; an entry whose ExpiresAt equals the current
            // instant still counts as live, matching the >= checks elsewhere.
            if (entry.ExpiresAt < DateTime.UtcNow)
            {
                _cache.TryRemove(key, out _);
                return Task.FromResult<List<JsonDocument>?>(null);
            }

            // Only the tenant is compared, and a mismatch returns null just like a missing key.
            if (entry.Context.TenantId != context.TenantId)
            {
                _logger.LogWarning("Cache access denied: tenant mismatch for key {Key}", key);
                return Task.FromResult<List<JsonDocument>?>(null);
            }

            return Task.FromResult<List<JsonDocument>?>(entry.Items);
        }

        return Task.FromResult<List<JsonDocument>?>(null);
    }

    public Task<int> GetCountAsync(string key, CancellationToken cancellationToken = default)
    {
        // An expired entry counts as zero here but is left in place.
        if (_cache.TryGetValue(key, out var entry) && entry.ExpiresAt >= DateTime.UtcNow)
        {
            return Task.FromResult(entry.Items?.Count ?? 0);
        }
        return Task.FromResult(0);
    }

    public Task DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        _cache.TryRemove(key, out _);
        if (_distributedCache is not null)
        {
            // The distributed removal task is returned unhandled, so its exceptions reach the
            // caller after the in-memory removal has already happened.
            return _distributedCache.RemoveAsync($"plugin_cache:{key}", cancellationToken);
        }
        return Task.CompletedTask;
    }

    public Task<List<PluginCacheEntry>> ListAsync(
        string? sessionId,
        ScopeContext context,
        CancellationToken cancellationToken = default)
    {
        var now = DateTime.UtcNow;

        // A null sessionId lists every live entry of the caller's tenant; otherwise only entries
        // stored with that exact session id are listed.
        var entries = _cache.Values
            .Where(e => e.ExpiresAt >= now)
            .Where(e => e.Context.TenantId == context.TenantId)
            .Where(e => sessionId is null || e.SessionId == sessionId)
            .Select(e => new PluginCacheEntry
            {
                Key = e.Key,
                PluginName = ExtractPluginName(e.Key),
                Operation = ExtractOperation(e.Key),
                ItemCount = e.Items?.Count ?? 0,
                CreatedAt = e.CreatedAt,
                ExpiresAt = e.ExpiresAt,
                Scope = Scope.Tenant,
                ScopeId = e.Context.TenantId
            })
            .ToList();

        return Task.FromResult(entries);
    }

    private void EvictExpiredEntries()
    {
        var now = DateTime.UtcNow;
        var expiredKeys = _cache
            .Where(kvp => kvp.Value.ExpiresAt < now)
            .Select(kvp => kvp.Key)
            .ToList();
        foreach (var key in expiredKeys)
        {
            _cache.TryRemove(key, out _);
        }
    }

    private static string ExtractPluginName(string key)
    {
        // Keys are read as slash-separated segments: "t/myplugin/query" yields "myplugin", while
        // "abc" yields "unknown".
        var parts = key.Split('/');
        return parts.Length > 1 ? parts[1] : "unknown";
    }

    private static PluginOperation ExtractOperation(string key)
    {
        var parts = key.Split('/');
        // The third segment is parsed case-insensitively, so "t/myplugin/query" gives Query; a
        // missing or unrecognized segment also falls back to Query.
        return parts.Length > 2 && Enum.TryParse<PluginOperation>(parts[2], true, out var op)
            ? op
            : PluginOperation.Query;
    }

    /// <summary>
    /// Items holds the caller's list reference as passed to StoreAsync.
    /// </summary>
    private class CacheEntry
    {
        public string Key { get; init; } = string.Empty;
        public List<JsonDocument>? Items { get; init; }
        public required ScopeContext Context { get; init; }
        public string? SessionId { get; init; }
        public DateTime CreatedAt { get; init; }
        public DateTime ExpiresAt { get; init; }
    }

    private class SerializableCacheEntry
    {
        public string Key { get; init; } = string.Empty;
        public List<string> ItemsJson { get; init; } = [];
        public string TenantId { get; init; } = string.Empty;
        public string? ProjectId { get; init; }
        public string? SessionId { get; init; }
        public DateTime CreatedAt { get; init; }
        public DateTime ExpiresAt { get; init; }
    }
}
