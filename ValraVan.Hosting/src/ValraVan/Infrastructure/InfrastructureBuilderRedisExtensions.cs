using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using StackExchange.Redis;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Heartbeat;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Infrastructure.Stores;
using ValraVan.Workflow.Abstractions.Execution;

namespace ValraVan.Infrastructure;

/// <summary>
/// The Redis technology of the shared infrastructure: the connection from <c>ConnectionStrings:Redis</c>
/// and the Redis-backed domain stores.
/// </summary>
public static class InfrastructureBuilderRedisExtensions
{
    public static InfrastructureBuilder UseRedis(this InfrastructureBuilder builder)
    {
        var services = builder.Services;
        // Read once here. The multiplexer factory captures this value, so configuration reloads
        // after UseRedis do not change the connection.
        var connectionString = builder.Configuration.GetConnectionString("Redis") ?? string.Empty;

        // Connects on first resolution; abortConnect=false lets the multiplexer come up while Redis is still starting.
        services.TryAddSingleton<IConnectionMultiplexer>(_ =>
        {
            // Parsing happens inside the factory, so a malformed connection string throws on first
            // resolution of IConnectionMultiplexer, not during UseRedis.
            var options = ConfigurationOptions.Parse(connectionString);
            // Assigned after Parse, so it overrides any abortConnect value in the connection
            // string.
            options.AbortOnConnectFail = false;
            return ConnectionMultiplexer.Connect(options);
        });

        // Stores use AddSingleton rather than TryAdd, so a second UseRedis call adds duplicate
        // registrations, and single-service resolution takes the last one.
        services.AddSingleton<IEmbeddingCacheStore, RedisEmbeddingCacheStore>();
        services.AddSingleton<IFocusAuditStore, RedisFocusAuditStore>();
        services.AddSingleton<IFocusCacheStore, RedisFocusCacheStore>();
        services.AddSingleton<IFocusCoherenceStore, RedisFocusCoherenceStore>();
        services.AddSingleton<IFocusCursorStore, RedisFocusCursorStore>();
        services.AddSingleton<IFocusGraphCacheStore, RedisFocusGraphCacheStore>();
        services.AddSingleton<IFocusHeartbeatStore, RedisFocusHeartbeatStore>();
        services.AddSingleton<IFocusInferenceStore, RedisFocusInferenceStore>();
        services.AddSingleton<IFocusQuorumStore, RedisFocusQuorumStore>();
        services.AddSingleton<IFocusVoteStore, RedisFocusVoteStore>();
        services.AddSingleton<IGraphStore, RedisGraphStore>();
        services.AddSingleton<IInboxLifecycleFailureSink, RedisInboxLifecycleFailureSink>();
        services.AddSingleton<IReplayJobStore, RedisReplayJobStore>();
        services.AddSingleton<IToolAnalyticsStore, RedisToolAnalyticsStore>();
        services.AddSingleton<IUserBridgePinStore, RedisUserBridgePinStore>();
        services.AddSingleton<IWorkflowOperationIdempotencyStore, RedisWorkflowOperationIdempotencyStore>();

        builder.HasRedis = true;
        return builder;
    }
}
