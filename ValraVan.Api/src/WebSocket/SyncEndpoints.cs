/*
 * Maps two WebSocket endpoints that require authorization, /ws/sync and /ws/bridge, and registers
 * the services behind them. Each request must be a WebSocket upgrade (otherwise 400) and carry an
 * authenticated user whose id the identity provider resolves (otherwise 403). Only then is the
 * socket accepted and passed, with that user id, to SyncHandler or BridgeHandler. AddSyncWebSocket
 * must be called so both handlers, the Redis-backed stores and the ping service exist as
 * singletons.
 */
using System.Net.WebSockets;
using ValraVan.Identity.Abstractions;
using ValraVan.Application.Abstractions;
using ValraVan.Infrastructure.Stores;

namespace ValraVan.Api.WebSocket;

public static class SyncEndpoints
{
    public static void MapSyncWebSocket(this IEndpointRouteBuilder app)
    {
        app.Map("/ws/sync", async (
            HttpContext context,
            SyncHandler handler,
            IIdentityProvider identity) =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                await context.Response.WriteAsync("WebSocket connection required");
                return;
            }

            // Null covers both an unauthenticated principal and a provider that yields no id, and
            // both cases answer 403 with the same message.
            var userId = ResolveUserId(context, identity);
            if (userId is null)
            {
                context.Response.StatusCode = 403;
                await context.Response.WriteAsync("User identity could not be resolved");
                return;
            }

            // The using disposes the socket as soon as HandleAsync returns, so the handler must
            // finish all work with the socket before its task completes.
            using var ws = await context.WebSockets.AcceptWebSocketAsync();
            await handler.HandleAsync(context, ws, userId);
        })
            .RequireAuthorization();
    }

    public static void MapBridgeWebSocket(this IEndpointRouteBuilder app)
    {
        app.Map("/ws/bridge", async (
            HttpContext context,
            BridgeHandler handler,
            IIdentityProvider identity) =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                await context.Response.WriteAsync("WebSocket connection required");
                return;
            }

            var userId = ResolveUserId(context, identity);
            if (userId is null)
            {
                context.Response.StatusCode = 403;
                await context.Response.WriteAsync("User identity could not be resolved");
                return;
            }

            using var ws = await context.WebSockets.AcceptWebSocketAsync();
            await handler.HandleAsync(context, ws, userId);
        })
            .RequireAuthorization();
    }

    /// <summary>
    /// Returns null before asking the provider whenever the principal is not authenticated, so
    /// GetUserId only ever sees authenticated users.
    /// </summary>
    private static string? ResolveUserId(HttpContext context, IIdentityProvider identity)
    {
        // Comparing with != true treats a missing Identity the same as IsAuthenticated being
        // false.
        if (context.User.Identity?.IsAuthenticated != true)
            return null;

        return identity.GetUserId(context.User);
    }

    public static IServiceCollection AddSyncWebSocket(this IServiceCollection services)
    {
        services.AddSingleton<SyncHandler>();
        services.AddSingleton<BridgeHandler>();
        services.AddSingleton<BridgePluginArtifactStore>();
        services.AddSingleton<IBridgeGateway, BridgeGateway>();
        services.AddSingleton<IBridgeAssignmentProvider, BridgeAssignmentProvider>();
        services.AddSingleton<IBridgeConnectionRegistry, RedisBridgeConnectionRegistry>();
        services.AddSingleton<IEdgePluginEnablementStore, RedisEdgePluginEnablementStore>();
        services.AddSingleton<IPublisherKeyRevocationStore, RedisPublisherKeyRevocationStore>();
        services.AddSingleton<IEdgePluginRevocationStore, RedisEdgePluginRevocationStore>();
        services.AddSingleton<IBridgeRegistry, RedisBridgeRegistry>();

        // Each of these four interfaces resolves to the single BridgeHandler instance, so their
        // callers reach the same bridge connections the /ws/bridge endpoint serves.
        services.AddSingleton<IBridgeInspector>(sp => sp.GetRequiredService<BridgeHandler>());
        services.AddSingleton<IBridgeAssignmentNotifier>(sp => sp.GetRequiredService<BridgeHandler>());
        services.AddSingleton<IBridgeTrustAnchorNotifier>(sp => sp.GetRequiredService<BridgeHandler>());
        services.AddSingleton<IBridgeEdgePluginRevoker>(sp => sp.GetRequiredService<BridgeHandler>());

        // SyncPingService receives the same SyncHandler singleton that the /ws/sync endpoint hands
        // connections to.
        services.AddHostedService<SyncPingService>();
        return services;
    }
}
