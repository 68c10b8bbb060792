using System.Text.Json;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;
using ValraVan.Application.Abstractions.Plugins;

namespace ValraVan.Infrastructure.Stores;

/// <summary>
/// The plugin health rollup cached per tenant and user in Redis for one minute, shared by every
/// node. The cache is an optimisation: an unreachable Redis reads as a miss and skips the write.
/// </summary>
public sealed class PluginHealthCacheAdapter(IConnectionMultiplexer redis, ILogger<PluginHealthCacheAdapter> logger) : IPluginHealthCacheAdapter
{
    private static readonly TimeSpan Ttl = TimeSpan.FromMinutes(1);

    private static RedisKey Key(string tenantId, string userId) => $"plugin-health:{tenantId}:{userId}";

    public async Task<PluginHealthResponse?> GetAsync(string tenantId, string userId, CancellationToken ct)
    {
        try
        {
            var value = await redis.GetDatabase().StringGetAsync(Key(tenantId, userId)).ConfigureAwait(false);
            return value.IsNullOrEmpty ? null : JsonSerializer.Deserialize<PluginHealthResponse>((string)value!);
        }
        catch (Exception ex) when (ex is RedisException or JsonException)
        {
            logger.LogDebug(ex, "Plugin health cache read failed; computing afresh");
            return null;
        }
    }

    public async Task SetAsync(string tenantId, string userId, PluginHealthResponse response, CancellationToken ct)
    {
        try
        {
            await redis.GetDatabase().StringSetAsync(Key(tenantId, userId), JsonSerializer.Serialize(response), Ttl).ConfigureAwait(false);
        }
        catch (RedisException ex)
        {
            logger.LogDebug(ex, "Plugin health cache write failed");
        }
    }
}
