/*
 * Wraps a plugin's configuration store and credential resolver so that each counted call first
 * draws one unit from the owning plugin's sliding-window limiter and only then forwards to the
 * inner instance. When the limiter refuses, the call throws PluginRateLimitExceededException and
 * the inner instance is never reached. In PluginServiceContainerFactory these wrappers are the
 * outermost layer, over the auditing and namespace wrappers, so a refused call leaves no audit
 * entry. Both wrappers are built with the same limiter and plugin key, so configuration and
 * credential calls share one per-plugin budget.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Configuration.Abstractions;
using ValraVan.Plugin.Abstractions;

namespace ValraVan.Plugin.Host.Sandbox;

/// <summary>
/// Per-plugin rate-limit wrapper around <see cref="IConfigurationStore"/>.
/// Records a call against the owning plugin's sliding-window limiter before
/// every host write/read so a runaway plugin → <see cref="PluginRateLimitExceededException"/>
/// rather than a 500. Composes cleanly with the namespace wrapper.
/// </summary>
public sealed class RateLimitedConfigurationStore : IConfigurationStore
{
    /// <summary>
    /// The plugin key is fixed at construction, so a plugin cannot charge its calls to another
    /// plugin's counter.
    /// </summary>
    private readonly IConfigurationStore _inner;
    private readonly IPluginRateLimiter _limiter;
    private readonly string _ownedPluginKey;

    public RateLimitedConfigurationStore(IConfigurationStore inner, IPluginRateLimiter limiter, string ownedPluginKey)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _limiter = limiter ?? throw new ArgumentNullException(nameof(limiter));
        // A blank key is rejected here because the limiter's TryAcquire returns true for an empty
        // key, which would let every call through uncounted.
        ArgumentException.ThrowIfNullOrWhiteSpace(ownedPluginKey);
        _ownedPluginKey = ownedPluginKey;
    }

    public Task<T?> GetAsync<T>(string key, T? defaultValue = default, CancellationToken cancellationToken = default)
    {
        // Acquire runs before the inner task is created and the method is not async, so an
        // over-limit call throws straight to the caller instead of returning a faulted task.
        Acquire();
        return ((IConfigurationReader)_inner).GetAsync<T>(key, defaultValue, cancellationToken);
    }

    public Task SetAsync<T>(string key, T value, TimeSpan? expiry = null, CancellationToken cancellationToken = default)
    {
        Acquire();
        return ((IConfigurationWriter)_inner).SetAsync(key, value, expiry, cancellationToken);
    }

    public Task<bool> DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        Acquire();
        return ((IConfigurationWriter)_inner).DeleteAsync(key, cancellationToken);
    }

    public Task<bool> ExistsAsync(string key, CancellationToken cancellationToken = default)
    {
        Acquire();
        return ((IConfigurationReader)_inner).ExistsAsync(key, cancellationToken);
    }

    public Task<IReadOnlyList<string>> ListKeysAsync(string prefix, CancellationToken cancellationToken = default)
    {
        Acquire();
        return ((IConfigurationReader)_inner).ListKeysAsync(prefix, cancellationToken);
    }

    public Task<IReadOnlyDictionary<string, string>> GetAllAsync(string prefix, CancellationToken cancellationToken = default)
    {
        Acquire();
        return ((IConfigurationReader)_inner).GetAllAsync(prefix, cancellationToken);
    }

    /// <summary>
    /// A batch write is charged as one call, no matter how many entries the dictionary holds.
    /// </summary>
    public Task SetManyAsync(IReadOnlyDictionary<string, string> values, TimeSpan? expiry = null, CancellationToken cancellationToken = default)
    {
        Acquire();
        return ((IConfigurationWriter)_inner).SetManyAsync(values, expiry, cancellationToken);
    }

    /// <summary>
    /// Subscriptions are not counted, so they never throw a rate-limit exception.
    /// </summary>
    public IDisposable Subscribe(string keyPattern, Action<ConfigurationChangeEvent> onChange)
    {
        // No rate limit on explicit subscribe — it's a one-time call site, not a hot path.
        return ((IConfigurationObservable)_inner).Subscribe(keyPattern, onChange);
    }

    /// <summary>
    /// A refused attempt does not increment the counter. With a limit of 600 and 600 calls in the
    /// current and previous minute buckets combined, the 601st call throws, and calls succeed again
    /// once buckets roll over.
    /// </summary>
    private void Acquire()
    {
        // The limit in the message comes from a second lookup, so it reflects any override set
        // since TryAcquire ran.
        if (!_limiter.TryAcquire(_ownedPluginKey))
            throw new PluginRateLimitExceededException(_ownedPluginKey, _limiter.GetLimit(_ownedPluginKey));
    }
}

/// <summary>
/// Per-plugin rate-limit wrapper around <see cref="IUserCredentialResolver"/>.
/// Records a call against the owning plugin's sliding-window limiter before
/// every host call so a runaway plugin → <see cref="PluginRateLimitExceededException"/>
/// rather than a 500.
/// </summary>
public sealed class RateLimitedUserCredentialResolver : IUserCredentialResolver
{
    private readonly IUserCredentialResolver _inner;
    private readonly IPluginRateLimiter _limiter;
    private readonly string _ownedPluginKey;

    public RateLimitedUserCredentialResolver(IUserCredentialResolver inner, IPluginRateLimiter limiter, string ownedPluginKey)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _limiter = limiter ?? throw new ArgumentNullException(nameof(limiter));
        ArgumentException.ThrowIfNullOrWhiteSpace(ownedPluginKey);
        _ownedPluginKey = ownedPluginKey;
    }

    /// <summary>
    /// Each resolver call uses the same acquire-then-forward pattern as the configuration wrapper.
    /// </summary>
    public Task<T?> GetAsync<T>(ScopeContext context, string pluginName, CancellationToken cancellationToken = default) where T : class, new()
    { Acquire(); return _inner.GetAsync<T>(context, pluginName, cancellationToken); }

    public Task SetAsync<T>(ScopeContext context, string pluginName, T credentials, CancellationToken cancellationToken = default) where T : class
    { Acquire(); return _inner.SetAsync<T>(context, pluginName, credentials, cancellationToken); }

    public Task DeleteAsync(ScopeContext context, string pluginName, CancellationToken cancellationToken = default)
    { Acquire(); return _inner.DeleteAsync(context, pluginName, cancellationToken); }

    public Task<bool> ExistsAsync(ScopeContext context, string pluginName, CancellationToken cancellationToken = default)
    { Acquire(); return _inner.ExistsAsync(context, pluginName, cancellationToken); }

    public Task<IReadOnlyList<string>> ListConfiguredPluginsAsync(ScopeContext context, CancellationToken cancellationToken = default)
    { Acquire(); return _inner.ListConfiguredPluginsAsync(context, cancellationToken); }

    /// <summary>
    /// Cache invalidation passes straight through and is not charged against the budget.
    /// </summary>
    public void InvalidateCache(ScopeContext context, string pluginName) => _inner.InvalidateCache(context, pluginName);
    public void InvalidateUserCache(ScopeContext context) => _inner.InvalidateUserCache(context);

    private void Acquire()
    {
        // This draws on the same per-plugin counter as RateLimitedConfigurationStore, so heavy
        // credential traffic can exhaust the budget for configuration calls too.
        if (!_limiter.TryAcquire(_ownedPluginKey))
            throw new PluginRateLimitExceededException(_ownedPluginKey, _limiter.GetLimit(_ownedPluginKey));
    }
}
