using ValraVan.Configuration.Abstractions;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace ValraVan.Configuration.Redis.Extensions;

/// <summary>
/// Configuration provider that uses Redis as the backing store for feature flags and configuration.
/// </summary>
public class RedisConfigurationProvider : ConfigurationProvider, IDisposable
{
    private readonly IFeatureFlagProvider _featureFlagProvider;
    private readonly RedisOptions _options;
    /// <summary>
    /// Holds one handle per subscribed key; Dispose releases these handles.
    /// </summary>
    private readonly List<IDisposable> _subscriptions = [];
    /// <summary>
    /// Keys are tracked without regard to case, in line with Data, so "Features:X" and "features:x"
    /// share one subscription.
    /// </summary>
    private readonly HashSet<string> _subscribedKeys = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Initializes a new instance of the <see cref="RedisConfigurationProvider"/> class.
    /// </summary>
    /// <param name="featureFlagProvider">The feature flag provider.</param>
    /// <param name="options">The Redis configuration options.</param>
    public RedisConfigurationProvider(IFeatureFlagProvider featureFlagProvider, RedisOptions options)
    {
        _featureFlagProvider = featureFlagProvider;
        _options = options;
    }

    /// <summary>
    /// Loads configuration data from Redis.
    /// </summary>
    public override void Load()
    {
        // For feature flags, we don't load all values upfront
        // Instead, we load on-demand when requested
        Data = new ConcurrentDictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tries to get the configuration value for the specified key.
    /// </summary>
    /// <param name="key">The configuration key.</param>
    /// <param name="value">The configuration value.</param>
    /// <returns>True if the value was found; otherwise false.</returns>
    public override bool TryGet(string key, out string? value)
    {
        // Check if this is a feature flag request
        if (IsFeatureFlagKey(key))
        {
            // Only the first matching prefix is removed, so "flags:a:b" becomes "a:b" and the
            // nested path goes to the provider as written.
            var flagKey = GetFlagKey(key);

            // The async lookup is blocked on here because TryGet must return synchronously; every
            // read of a flag key reaches the provider, and the Data cache is not consulted first.
            try
            {
                // Get the feature flag value from the provider
                var enabled = _featureFlagProvider.IsEnabledAsync(flagKey).GetAwaiter().GetResult();
                // Booleans are stored as "true"/"false" so the configuration binder can convert
                // them back to bool.
                value = enabled.ToString().ToLowerInvariant();

                // Store in configuration data
                Data[key] = value;

                // Subscribe to changes for this key if not already subscribed
                SubscribeToChanges(flagKey, key);

                // Flag keys are always reported as found, so sources added after this one cannot
                // override them.
                return true;
            }
            catch
            {
                // If we can't get the value, return the default
                value = _options.DefaultValue.ToString().ToLowerInvariant();
                // On failure the default goes back to the caller but is not stored in Data and no
                // subscription is made, so the next read tries again.
                return true;
            }
        }

        // For non-feature flag keys, return false (not found)
        return base.TryGet(key, out value);
    }

    /// <summary>
    /// Determines if the key represents a feature flag.
    /// </summary>
    private static bool IsFeatureFlagKey(string key)
    {
        // Support hierarchical keys like "features:experimental:ai-based-optimization"
        // or "flags:experimental:ai-based-optimization"
        return key.StartsWith("features:", StringComparison.OrdinalIgnoreCase) ||
               key.StartsWith("flags:", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Extracts the flag key from a configuration key.
    /// </summary>
    private static string GetFlagKey(string key)
    {
        // Remove prefix and return the flag part
        if (key.StartsWith("features:", StringComparison.OrdinalIgnoreCase))
        {
            // The prefix is matched ignoring case, but the remaining text keeps its original case.
            return key.Substring("features:".Length);
        }
        if (key.StartsWith("flags:", StringComparison.OrdinalIgnoreCase))
        {
            return key.Substring("flags:".Length);
        }

        // TryGet only calls this after IsFeatureFlagKey has returned true, so this fallback is not
        // reached from TryGet.
        return key;
    }

    /// <summary>
    /// Subscribes to change notifications for a specific feature flag.
    /// </summary>
    private void SubscribeToChanges(string flagKey, string configKey)
    {
        // TryGet can run on many threads at once, and the lock keeps the check and the add below
        // together so a key is never subscribed twice.
        lock (_subscriptions)
        {
            if (_subscribedKeys.Contains(configKey))
            {
                return;
            }

            // The key is recorded before subscribing, so if Subscribe throws, the key stays marked
            // and is not tried again.
            _subscribedKeys.Add(configKey);

            // The callback writes to Data on the provider's notification thread, outside this
            // lock.
            var subscription = _featureFlagProvider.Subscribe(flagKey, (key, value) =>
            {
                // Update the configuration data
                if (value is bool boolValue)
                {
                    // Pushed booleans use the same lowercase form as TryGet, so a value reads the
                    // same whichever path set it.
                    Data[configKey] = boolValue.ToString().ToLowerInvariant();
                }
                else if (value != null)
                {
                    Data[configKey] = value.ToString();
                }
                else
                {
                    // A null value removes the cached entry instead of storing an empty string.
                    Data.Remove(configKey);
                }

                // Notify configuration system of changes
                OnReload();
            });

            // Handles are kept only so Dispose can release them; unsubscribing one key is not
            // supported.
            _subscriptions.Add(subscription);
        }
    }

    /// <summary>
    /// Disposes the configuration provider and unsubscribes from change notifications.
    /// </summary>
    public void Dispose()
    {
        foreach (var subscription in _subscriptions)
        {
            subscription?.Dispose();
        }
        _subscriptions.Clear();

        // The feature flag provider is shared by every provider built from the same source, so
        // disposing one configuration provider also disposes it for the others.
        if (_featureFlagProvider is IDisposable disposableProvider)
        {
            disposableProvider.Dispose();
        }

        GC.SuppressFinalize(this);
    }
}
