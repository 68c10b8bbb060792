/*
 * String-keyed cache of JSON text where every write must supply a TTL and entries can be deleted.
 */
namespace ValraVan.Application.Abstractions;

public interface IEmbeddingCacheStore
{
    Task<string> GetAsync(string cacheKey, CancellationToken ct = default);
    Task SetAsync(string cacheKey, string json, TimeSpan ttl, CancellationToken ct = default);
    Task DeleteAsync(string cacheKey, CancellationToken ct = default);
}
