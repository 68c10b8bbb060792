using System.Collections.Concurrent;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.Api.Services;

/// <summary>Per tenant, user and plugin store of the last connection-health observation.</summary>
public interface IConnectionHealthCache
{
    Task<UiConnectionHealth?> GetAsync(string tenantId, string userId, string pluginKey, CancellationToken ct = default);

    Task SetAsync(string tenantId, string userId, string pluginKey, UiConnectionHealth health, CancellationToken ct = default);
}

/// <summary>
/// In-process <see cref="IConnectionHealthCache"/>; an observation older than <see cref="MaxAge"/>
/// reads as missing so the next caller probes again.
/// </summary>
public sealed class ConnectionHealthCache : IConnectionHealthCache
{
    /// <summary>How long one probe result is served.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(5);

    private readonly ConcurrentDictionary<(string, string, string), UiConnectionHealth> _entries = new();

    public Task<UiConnectionHealth?> GetAsync(string tenantId, string userId, string pluginKey, CancellationToken ct = default)
    {
        if (_entries.TryGetValue((tenantId, userId, pluginKey), out var health)
            && DateTime.UtcNow - health.CheckedAtUtc < MaxAge)
            return Task.FromResult<UiConnectionHealth?>(health);
        return Task.FromResult<UiConnectionHealth?>(null);
    }

    public Task SetAsync(string tenantId, string userId, string pluginKey, UiConnectionHealth health, CancellationToken ct = default)
    {
        _entries[(tenantId, userId, pluginKey)] = health;
        return Task.CompletedTask;
    }
}
