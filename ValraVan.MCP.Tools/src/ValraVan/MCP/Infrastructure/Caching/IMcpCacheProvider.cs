namespace ValraVan.MCP.Infrastructure.Caching;

/// <summary>Time-bounded cache for values the MCP server fetches from outside (e.g. OIDC metadata).</summary>
public interface IMcpCacheProvider
{
    /// <summary>
    /// Returns the cached value for <paramref name="key"/>, or runs <paramref name="factory"/> and
    /// caches its result for <paramref name="ttl"/>. A null result is returned but not cached.
    /// </summary>
    Task<T> GetOrCreateAsync<T>(string key, Func<Task<T>> factory, TimeSpan ttl, CancellationToken cancellationToken);
}
