/*
 * Registers one shared Redis-backed IConsentStore, built on first resolution from the container's
 * Redis connection and logger.
 */
using System.Text.Json;
using ValraVan.Plugin.Abstractions.Consent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

namespace ValraVan.Infrastructure.Consent;

public static class ConsentServiceExtensions
{
    public static IServiceCollection AddRedisConsentStore(this IServiceCollection services)
    {
        // GetRequiredService throws at this point if IConnectionMultiplexer or logging was never
        // registered.
        services.AddSingleton<IConsentStore>(sp =>
        {
            var redis = sp.GetRequiredService<IConnectionMultiplexer>();
            var logger = sp.GetRequiredService<ILogger<RedisConsentStore>>();
            return new RedisConsentStore(redis, logger);
        });
        return services;
    }
}
