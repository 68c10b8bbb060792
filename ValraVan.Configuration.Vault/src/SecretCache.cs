using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ValraVan.Configuration.Vault;

/// <summary>
/// In-memory cache for Vault secrets with TTL support.
/// Tracks individual cache entries by key for selective invalidation.
/// Thread-safe with stripe locking for optimal concurrency.
/// </summary>
internal class SecretCache
{
    /// <summary>
    /// Zero means entries never expire; see Set.
    /// </summary>
    private readonly TimeSpan _defaultTtl;

    public SecretCache(TimeSpan defaultTtl)
    {
        _defaultTtl = defaultTtl;
    }

    /// <summary>
    /// The stripes are static, so every cache instance in the process shares these 32 locks, and
    /// two paths that hash to the same stripe wait on each other.
    /// </summary>
    private static readonly SemaphoreSlim[] LockStripes = Enumerable.Range(0, 32)
        .Select(_ => new SemaphoreSlim(1, 1))
        .ToArray();

    /// <summary>
    /// Keys are full secret paths including the key name, compared ordinally.
    /// </summary>
    private readonly ConcurrentDictionary<string, CacheEntry> _cache = new();

    /// <summary>
    /// Attempts to get a cached value for the given path.
    /// </summary>
    /// <param name="path">The secret path in Vault.</param>
    /// <param name="value">The cached value, if found and not expired.</param>
    /// <returns>True if a valid cache entry was found; otherwise false.</returns>
    public bool TryGet(string path, out string value)
    {
        // An expired entry stays in the dictionary, so TryGetExpired can still serve it as a
        // fallback.
        if (_cache.TryGetValue(path, out var entry) && !entry.IsExpired)
        {
            value = entry.Value;
            return true;
        }

        value = null;
        return false;
    }

    /// <summary>
    /// Attempts to get a cached value for the given path, even if expired.
    /// Used as fallback when Vault is unavailable.
    /// </summary>
    /// <param name="path">The secret path in Vault.</param>
    /// <param name="value">The cached value, if found.</param>
    /// <returns>True if a cache entry exists (even if expired); otherwise false.</returns>
    public bool TryGetExpired(string path, out string value)
    {
        if (_cache.TryGetValue(path, out var entry))
        {
            value = entry.Value;
            return true;
        }

        value = null;
        return false;
    }

    /// <summary>
    /// Sets a cached value for the given path with the default TTL.
    /// </summary>
    /// <param name="path">The secret path in Vault.</param>
    /// <param name="value">The secret value to cache.</param>
    public void Set(string path, string value)
    {
        // TimeSpan.Zero maps to DateTime.MaxValue, so adding the TTL never overflows and the entry
        // never expires.
        var expiresAt = _defaultTtl == TimeSpan.Zero 
            ? DateTime.MaxValue 
            : DateTime.UtcNow.Add(_defaultTtl);
            
        _cache[path] = new CacheEntry(value, expiresAt);
    }
    

    public static SemaphoreSlim GetLock(string path)
    {
        // string.GetHashCode is randomized per process, so which stripe a path uses changes
        // between runs but stays stable within one. The uint cast keeps the modulo non-negative.
        var hash = (uint)path.GetHashCode();
        return LockStripes[hash % (uint)LockStripes.Length];
    }

    /// <summary>
    /// Removes a specific cache entry by key path.
    /// </summary>
    /// <param name="path">The secret path in Vault.</param>
    public void InvalidateKey(string path)
    {
        _cache.TryRemove(path, out _);
    }

    /// <summary>
    /// Clears all cached entries.
    /// </summary>
    public void InvalidateAll()
    {
        _cache.Clear();
    }

    /// <summary>
    /// Gets the number of cached entries.
    /// </summary>
    public int Count => _cache.Count;

    /// <summary>
    /// ExpiresAt is in UTC and is compared against DateTime.UtcNow.
    /// </summary>
    private record CacheEntry(string Value, DateTime ExpiresAt)
    {
        /// <summary>
        /// Indicates whether this cache entry has expired.
        /// </summary>
        public bool IsExpired => DateTime.UtcNow >= ExpiresAt;
    }
}
