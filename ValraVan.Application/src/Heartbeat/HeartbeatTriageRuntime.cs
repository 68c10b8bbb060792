using System.Text.Json;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Heartbeat;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Application.Heartbeat;

/// <summary>
/// Resolves the effective triage settings for the current instance: stored overrides
/// if the host has any and they parse, otherwise the boot configuration. Cached
/// briefly so a burst of system events is one read, not N — and so a save from the UI
/// is visible within the TTL (the cache is invalidated explicitly on save/reset).
///
/// Overrides degrade instead of failing: an unreadable store row logs and falls back
/// to boot config, because a bad override should cost nuance, never the dispatcher.
/// </summary>
public sealed class HeartbeatTriageRuntime : IHeartbeatTriageRuntime
{
    private const string CacheKey = "heartbeat:triage-settings";
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(30);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HeartbeatTriageOptions _boot;
    private readonly IHeartbeatTriageSettingsStore? _store;
    private readonly IEnumerable<IAgentProvider> _providers;
    private readonly IMemoryCache _cache;
    private readonly ILogger<HeartbeatTriageRuntime> _logger;

    public HeartbeatTriageRuntime(
        IOptions<HeartbeatTriageOptions> boot,
        IEnumerable<IAgentProvider> providers,
        IMemoryCache cache,
        ILogger<HeartbeatTriageRuntime> logger,
        IHeartbeatTriageSettingsStore? store = null)
    {
        _boot = boot.Value;
        _providers = providers;
        _cache = cache;
        _logger = logger;
        _store = store;
    }

    /// <summary>
    /// Returns the cached settings while the entry is live. On a miss, two concurrent callers can
    /// both load and both set the cache. That is harmless, because the result only depends on the
    /// store and the boot options.
    /// </summary>
    public async Task<EffectiveTriage> GetAsync(CancellationToken ct = default)
    {
        if (_cache.TryGetValue(CacheKey, out EffectiveTriage? cached) && cached is not null)
            return cached;

        var options = await LoadAsync(ct).ConfigureAwait(false);
        // Whether the classifier counts as configured is worked out once per cache fill. A
        // provider registered later is not seen until the entry expires or is removed.
        var availability = TriageClassifierAvailability.From(options, NamedProviderRegistered(options));

        var effective = new EffectiveTriage(options, availability.Configured);
        // The 30-second TTL bounds how stale the settings can be when the store is changed without
        // going through SaveAsync or ResetAsync.
        _cache.Set(CacheKey, effective, CacheTtl);
        return effective;
    }

    public async Task SaveAsync(HeartbeatTriageOptions settings, string? updatedBy,
        CancellationToken ct = default)
    {
        if (_store is null)
            throw new InvalidOperationException(
                "This host has no triage settings store; settings are config-file only here.");

        await _store.SaveAsync(JsonSerializer.Serialize(settings, Json), updatedBy, ct)
            .ConfigureAwait(false);
        // The cache is removed only after the store write succeeds. If the write throws, the old
        // cached value stays in place.
        _cache.Remove(CacheKey);
    }

    public async Task ResetAsync(CancellationToken ct = default)
    {
        // With no store, reset does nothing. There is nothing to delete, and boot config is
        // already what gets served.
        if (_store is null) return;
        await _store.DeleteAsync(ct).ConfigureAwait(false);
        _cache.Remove(CacheKey);
    }

    public async Task<bool> HasStoredSettingsAsync(CancellationToken ct = default)
    {
        if (_store is null) return false;
        try
        {
            return !string.IsNullOrWhiteSpace(await _store.GetAsync(ct).ConfigureAwait(false));
        }
        catch
        {
            // Informational; an unreadable store answers "no".
            return false;
        }
    }

    private async Task<HeartbeatTriageOptions> LoadAsync(CancellationToken ct)
    {
        // A blank row, a JSON null, or any read or parse error all resolve to the boot options. A
        // bad row never stops triage.
        if (_store is null) return _boot;

        try
        {
            var json = await _store.GetAsync(ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(json)) return _boot;
            return JsonSerializer.Deserialize<HeartbeatTriageOptions>(json, Json) ?? _boot;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Could not read the stored triage settings; running on the boot configuration.");
            return _boot;
        }
    }

    private bool NamedProviderRegistered(HeartbeatTriageOptions options)
    {
        try
        {
            // Provider ids are compared case-insensitively, so "Ollama" and "ollama" name the same
            // provider.
            return _providers.Any(p => string.Equals(
                p.ProviderId, options.AgentProviderId, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Could not enumerate agent providers; treating '{Provider}' as unregistered.",
                options.AgentProviderId);
            return false;
        }
    }
}
