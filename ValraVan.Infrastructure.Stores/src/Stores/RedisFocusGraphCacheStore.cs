/*
 * Caches a serialized focus graph as a plain Redis string under a key built from the focus key,
 * with the caller choosing the expiry on each write.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Application.Abstractions;
using StackExchange.Redis;

namespace ValraVan.Infrastructure.Stores;

public class RedisFocusGraphCacheStore : IFocusGraphCacheStore
{
    private readonly IDatabase _db;

    public RedisFocusGraphCacheStore(IConnectionMultiplexer redis)
    {
        ArgumentNullException.ThrowIfNull(redis);
        _db = redis.GetDatabase();
    }

    public async Task<string?> GetAsync(string focusKey, CancellationToken ct = default)
    {
        var key = FocusKeys.GraphCache(focusKey);
        var val = await _db.StringGetAsync(key);
        // A missing key and a stored empty string both read back as null, so callers cannot tell
        // them apart.
        return val.IsNullOrEmpty ? null : val.ToString();
    }

    public async Task SetAsync(string focusKey, string json, TimeSpan ttl, CancellationToken ct = default)
    {
        var key = FocusKeys.GraphCache(focusKey);
        await _db.StringSetAsync(key, json, ttl);
    }
}
