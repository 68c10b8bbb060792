/*
 * Caches focus graph JSON per focus key; every write takes a TTL.
 */
namespace ValraVan.Application.Abstractions;

public interface IFocusGraphCacheStore
{
    Task<string> GetAsync(string focusKey, CancellationToken ct = default);
    Task SetAsync(string focusKey, string json, TimeSpan ttl, CancellationToken ct = default);
}
