using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Extensions.Options;

namespace ValraVan.Plugin.Host.Sandbox;

/// <summary>
/// Configuration for per-plugin host-call rate limits, bound from the
/// <c>Plugins:Sandbox:RateLimits</c> section. The default of 600 calls per
/// minute leaves room for plugin chatter — plugins legitimately make many calls during initialization.
/// </summary>
public sealed class PluginRateLimits
{
    /// <summary>
    /// Configuration path that these options bind from.
    /// </summary>
    public const string SectionName = "Plugins:Sandbox:RateLimits";

    public int DefaultPerMinute { get; set; } = 600;
    public Dictionary<string, int> PerPlugin { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public int Effective(string pluginKey)
    {
        // A per-plugin entry of zero or below is treated as unset and falls back to the default;
        // it cannot be used to block a plugin completely.
        return PerPlugin.TryGetValue(pluginKey, out var limit) && limit > 0
            ? limit
            : DefaultPerMinute;
    }
}

/// <summary>
/// Sliding-window per-plugin rate limiter. Each plugin gets its own counter so
/// one slow plugin can't starve another. Default 600/min per plugin is the
/// sweet spot for plugins that legitimately make many host calls during initialization
/// yet protects against runaway plugins that would otherwise spin in tight loops.
///
/// <para>Driven by the dynamic <see cref="IPluginRateLimitOverrideStore"/> (when available):
/// callers can <c>SetOverrideAsync</c> at runtime and the next <see cref="TryAcquire"/>
/// will pick up the new value. Falls back to the static <c>PerPlugin</c> dict
/// otherwise for backward compat with tests that don't pass a store.</para>
/// </summary>
public sealed class SlidingWindowPluginRateLimiter : IPluginRateLimiter
{
    private readonly PluginRateLimits _limits;
    private readonly IPluginRateLimitOverrideStore? _overrides;
    /// <summary>
    /// Case-insensitive keys, so "Foo" and "foo" share one counter.
    /// </summary>
    private readonly ConcurrentDictionary<string, WindowCounter> _byPlugin = new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(1);

    public SlidingWindowPluginRateLimiter(IOptions<PluginRateLimits>? limits = null, IPluginRateLimitOverrideStore? overrides = null)
    {
        _limits = limits?.Value ?? new PluginRateLimits();
        _overrides = overrides;
    }

    public bool TryAcquire(string pluginKey)
    {
        // Calls with no plugin key are never counted or limited.
        if (string.IsNullOrEmpty(pluginKey)) return true;

        // The limit is resolved again on every call, so a change to an override applies from the
        // next acquire onward.
        var limit = ResolveLimit(pluginKey);
        var counter = _byPlugin.GetOrAdd(pluginKey, _ => new WindowCounter());
        return counter.TryIncrement(limit);
    }

    public int CurrentCount(string pluginKey) =>
        _byPlugin.TryGetValue(pluginKey, out var counter) ? counter.CurrentCount() : 0;

    public int GetLimit(string pluginKey) => ResolveLimit(pluginKey);

    /// <summary>
    /// Dynamic override (when present) wins over the static config — operators
    /// can tune a plugin's cap without redeploying.
    /// </summary>
    private int ResolveLimit(string pluginKey)
    {
        var dynamic = _overrides?.GetOverride(pluginKey);
        // An override of null means no override; any other value, zero or negative included,
        // replaces the configured limit.
        return dynamic ?? _limits.Effective(pluginKey);
    }

    /// <summary>
    /// Two consecutive one-minute buckets — the count is the current bucket plus
    /// the previous one. Cheap (no per-call timestamps stored) and accurate enough
    /// for rate limiting.
    /// </summary>
    private sealed class WindowCounter
    {
        private readonly object _gate = new();
        private long _bucketStartTicks;
        private int _currentBucket;
        private int _previousBucket;

        public bool TryIncrement(int limit)
        {
            lock (_gate)
            {
                // Time is read under the lock so the bucket roll and the count check are one
                // atomic step.
                long nowTicks = DateTime.UtcNow.Ticks;
                Roll(nowTicks);

                // This is an unweighted sum: right after a roll the previous bucket counts in
                // full, so for up to two minutes at most the limit is allowed in total.
                var weighted = _currentBucket + _previousBucket;
                // Rejected calls do not add to the count, so a plugin held at its cap recovers as
                // soon as the buckets roll.
                if (weighted >= limit) return false;

                _currentBucket++;
                return true;
            }
        }

        public int CurrentCount()
        {
            lock (_gate)
            {
                long nowTicks = DateTime.UtcNow.Ticks;
                Roll(nowTicks);
                return _currentBucket + _previousBucket;
            }
        }

        private void Roll(long nowTicks)
        {
            long windowTicks = Window.Ticks;
            // The start time begins at zero, so the first call always takes the gap-of-two-windows
            // branch and starts a new bucket at the current time.
            long delta = nowTicks - _bucketStartTicks;
            if (delta < windowTicks)
            {
                return; // still in current bucket
            }

            // Between one and two windows since the bucket started: the current bucket becomes the
            // previous one. Two or more windows: both are stale and get cleared.
            if (delta < windowTicks * 2)
            {
                _previousBucket = _currentBucket;
                _currentBucket = 0;
            }
            else
            {
                _previousBucket = 0;
                _currentBucket = 0;
            }
            // The new bucket starts at the time of this call, not on a minute boundary, so bucket
            // edges follow the traffic.
            _bucketStartTicks = nowTicks;
        }
    }
}

/// <summary>
/// Thrown when a plugin exceeds its per-minute call cap.
/// </summary>
public sealed class PluginRateLimitExceededException : InvalidOperationException
{
    /// <summary>
    /// The limit shown is the one in force when the call was rejected, read again through GetLimit.
    /// </summary>
    public PluginRateLimitExceededException(string pluginKey, int limit)
        : base($"Plugin '{pluginKey}' exceeded its per-minute call cap ({limit}). " +
               $"This is a sandbox guard rail — investigate whether the plugin is in a runaway loop.")
    {
        PluginKey = pluginKey;
        Limit = limit;
    }

    public string PluginKey { get; }
    public int Limit { get; }
}
