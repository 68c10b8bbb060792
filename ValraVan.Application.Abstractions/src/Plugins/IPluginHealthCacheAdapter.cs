/*
 * Stores and reads back a PluginHealthResponse by tenant and user id; the read returns a nullable
 * result, so it can report that nothing is stored.
 */
using System.Collections.Concurrent;
using System.Threading;
using Polly;
using Polly.Timeout;

namespace ValraVan.Application.Abstractions.Plugins;

/// <summary>Edge cache for <see cref="IPluginHealthService"/> responses. Keyed by tenant+user+plugin.</summary>
public interface IPluginHealthCacheAdapter
{
    Task<PluginHealthResponse?> GetAsync(string tenantId, string userId, CancellationToken ct);
    Task SetAsync(string tenantId, string userId, PluginHealthResponse response, CancellationToken ct);
}
