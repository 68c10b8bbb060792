using System.Globalization;
using ValraVan.Configuration.Abstractions;
using Microsoft.Extensions.Logging;

namespace ValraVan.Plugin.Host.Sandbox;

/// <summary>
/// Config-backed rate-limit override store. Persists per-plugin overrides under
/// <c>plugin:sandbox:rate-limit-override:{pluginKey}</c> with an in-memory cache that
/// subscribes to change events for fast read-path lookups. Multi-tenant
/// isolation comes automatically from the underlying <c>IConfigurationStore</c> scope —
/// no tenant id appears in the key.
///
/// The cache is hydrated lazily on first read AND kept fresh via
/// <see cref="IConfigurationObservable.Subscribe"/>, so the read path does not
/// round-trip to the underlying store on every plugin call.
/// </summary>
public sealed class ConfigStoreRateLimitOverrideStore
    : IPluginRateLimitOverrideStore, IDisposable
{
    private const string KeyPrefix = "plugin:sandbox:rate-limit-override:";

    private readonly IConfigurationStore _store;
    private readonly ILogger<ConfigStoreRateLimitOverrideStore> _logger;
    /// <summary>
    /// Keys are plugin keys without the prefix and match case-insensitively, so "My.Plugin" and
    /// "my.plugin" share one override.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> _cache =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly IDisposable? _subscription;
    private readonly object _bootstrapGate = new();
    private bool _bootstrapped;

    public ConfigStoreRateLimitOverrideStore(
        IConfigurationStore store,
        ILogger<ConfigStoreRateLimitOverrideStore> logger)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Subscribe to writes BEFORE bootstrap so a write that lands between
        // "load existing overrides" and "handler registration" is not missed.
        try
        {
            _subscription = _store.Subscribe(
                keyPattern: KeyPrefix + "*",
                onChange: OnRemoteChange);
        }
        catch (Exception ex)
        {
            // Subscriptions are best-effort — if the backend doesn't support
            // observability we still bootstrap (in-process source-of-truth
            // updates via SetAsync keep the cache fresh on this host).
            _logger.LogDebug(ex, "Rate-limit override store: change subscription unavailable; running cache-only");
        }
    }

    public int? GetOverride(string pluginKey)
    {
        if (string.IsNullOrEmpty(pluginKey)) return null;
        EnsureBootstrapped();
        // Absent means no override; a stored 0 is returned as 0, which blocks every call.
        return _cache.TryGetValue(pluginKey, out var v) ? v : null;
    }

    public async Task SetAsync(string pluginKey, int? limit, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginKey);
        var key = KeyPrefix + pluginKey;
        // Null clears the override: the stored record is deleted first, then the cache entry is
        // dropped.
        if (limit is null)
        {
            await _store.DeleteAsync(key, cancellationToken);
            _cache.TryRemove(pluginKey, out _);
            return;
        }
        if (limit.Value < 0)
            throw new ArgumentOutOfRangeException(nameof(limit), "Rate limit override must be ≥ 0 (0 blocks every call).");
        // Stored as an invariant-culture string so the bootstrap and change handler can parse it
        // on any host locale; the cache is updated only after the write succeeds.
        await _store.SetAsync(key, limit.Value.ToString(CultureInfo.InvariantCulture), cancellationToken: cancellationToken);
        _cache[pluginKey] = limit.Value;
    }

    public IReadOnlyDictionary<string, int> GetAll()
    {
        EnsureBootstrapped();
        return new Dictionary<string, int>(_cache, StringComparer.OrdinalIgnoreCase);
    }

    private void EnsureBootstrapped()
    {
        // Fast path without the lock; the second check inside the lock stops two first readers
        // from both loading.
        if (_bootstrapped) return;
        lock (_bootstrapGate)
        {
            if (_bootstrapped) return;
            try
            {
                // Blocks synchronously because GetOverride is synchronous and sits on the per-call
                // read path.
                var entries = _store.GetAllAsync(KeyPrefix).GetAwaiter().GetResult();
                foreach (var (key, raw) in entries)
                {
                    var pluginKey = key[KeyPrefix.Length..];
                    // Values that do not parse as integers are skipped, leaving that plugin with
                    // no override.
                    if (int.TryParse(raw, CultureInfo.InvariantCulture, out var limit))
                        _cache[pluginKey] = limit;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Rate-limit override store: initial load failed; running with empty cache until next write");
            }
            // Set even when the load failed, so a failing store is not retried on every read; the
            // cache is then filled only by writes and change events.
            _bootstrapped = true;
        }
    }

    private void OnRemoteChange(ConfigurationChangeEvent evt)
    {
        // Events outside the override prefix are ignored in case the backend matches the
        // subscription pattern loosely.
        if (!evt.Key.StartsWith(KeyPrefix, StringComparison.Ordinal)) return;
        var pluginKey = evt.Key[KeyPrefix.Length..];
        if (evt.NewValue is null)
        {
            _cache.TryRemove(pluginKey, out _);
            return;
        }
        // A value that no longer parses leaves the previous cached limit in place.
        if (int.TryParse(evt.NewValue, CultureInfo.InvariantCulture, out var limit))
            _cache[pluginKey] = limit;
    }

    public void Dispose() => _subscription?.Dispose();
}
