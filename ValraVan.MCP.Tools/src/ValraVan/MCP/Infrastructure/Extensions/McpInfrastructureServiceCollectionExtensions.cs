using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using ModelContextProtocol.AspNetCore;
using ValraVan.MCP.Infrastructure.Caching;
using ValraVan.MCP.Infrastructure.Factories;
using ValraVan.MCP.Infrastructure.Sessions;

namespace ValraVan.MCP.Infrastructure.Extensions;

/// <summary>Registers the services the MCP server and its tools share.</summary>
public static class McpInfrastructureServiceCollectionExtensions
{
    /// <summary>Adds the MCP cache provider, the per-call service factory and the HTTP context accessor.</summary>
    public static IServiceCollection AddMcpInfrastructureDefaults(this IServiceCollection services)
    {
        services.AddMemoryCache();
        services.AddHttpContextAccessor();
        services.TryAddSingleton<IMcpCacheProvider, MemoryMcpCacheProvider>();
        services.TryAddSingleton<IMcpServiceFactory, McpServiceFactory>();
        return services;
    }

    /// <summary>Adds the Redis-backed session store used to migrate MCP sessions between instances.</summary>
    public static IServiceCollection AddMcpRedisSessionStore(
        this IServiceCollection services, Action<McpRedisSessionStoreOptions> configure)
    {
        services.Configure(configure);
        services.TryAddSingleton<ISessionMigrationHandler, RedisSessionMigrationHandler>();
        return services;
    }
}
