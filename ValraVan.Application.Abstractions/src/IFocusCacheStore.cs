/*
 * Per-focus cache of JSON objects keyed by object key: write with an optional TTL, read one or
 * all, remove one, or purge the whole focus.
 */
namespace ValraVan.Application.Abstractions;

public interface IFocusCacheStore
{
    Task SetAsync(string focusKey, string objectKey, string json, TimeSpan? ttl = null, CancellationToken ct = default);
    Task<string> GetAsync(string focusKey, string objectKey, CancellationToken ct = default);
    Task<Dictionary<string, string>> GetAllAsync(string focusKey, CancellationToken ct = default);
    Task RemoveAsync(string focusKey, string objectKey, CancellationToken ct = default);
    Task PurgeAsync(string focusKey, CancellationToken ct = default);
}
