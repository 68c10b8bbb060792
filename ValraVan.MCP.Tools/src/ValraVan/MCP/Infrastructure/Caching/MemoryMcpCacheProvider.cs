/*
 * Caches factory results in the shared IMemoryCache under "mcp:"-prefixed keys with an absolute
 * lifetime per entry. A hit counts only when the stored value has the requested type; otherwise
 * the factory runs and overwrites the entry. Null results are not stored, so the next call runs
 * the factory again.
 */
using Microsoft.Extensions.Caching.Memory;

namespace ValraVan.MCP.Infrastructure.Caching;

/// <summary>In-process <see cref="IMcpCacheProvider"/> over <see cref="IMemoryCache"/>.</summary>
public sealed class MemoryMcpCacheProvider(IMemoryCache cache) : IMcpCacheProvider
{
    private const string Prefix = "mcp:";

    /// <inheritdoc />
    public async Task<T> GetOrCreateAsync<T>(string key, Func<Task<T>> factory, TimeSpan ttl, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        ArgumentNullException.ThrowIfNull(factory);
        cancellationToken.ThrowIfCancellationRequested();

        if (cache.TryGetValue(Prefix + key, out var hit) && hit is T cached)
            return cached;

        var value = await factory().ConfigureAwait(false);
        if (value is not null)
            cache.Set(Prefix + key, value, ttl);
        return value;
    }
}
