namespace ValraVan.Ambient.DataSource;

/// <summary>A key/value cache backend with per-entry time to live.</summary>
public interface ICacheStorageBackend : IStorageBackend
{
    /// <summary>The cached value, or default when the key is missing.</summary>
    ValueTask<T?> GetAsync<T>(string key, CancellationToken cancellationToken = default);
    ValueTask SetAsync<T>(string key, T value, TimeSpan ttl, CancellationToken cancellationToken = default);
    ValueTask RemoveAsync(string key, CancellationToken cancellationToken = default);
    /// <summary>Removes every key matching a glob-style pattern (e.g. "user:*").</summary>
    ValueTask RemoveByPatternAsync(string pattern, CancellationToken cancellationToken = default);
    /// <summary>Values keyed by the given keys; a missing key maps to default.</summary>
    ValueTask<Dictionary<string, T?>> GetManyAsync<T>(IEnumerable<string> keys, CancellationToken cancellationToken = default);
    ValueTask SetManyAsync<T>(Dictionary<string, T?> items, TimeSpan ttl, CancellationToken cancellationToken = default);
    /// <summary>Adds <paramref name="delta"/> to a counter (a missing key starts at 0) and returns the new value.</summary>
    ValueTask<long> IncrementAsync(string key, long delta = 1, CancellationToken cancellationToken = default);
}
