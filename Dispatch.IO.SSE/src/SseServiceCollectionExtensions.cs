/*
 * Registers the SSE services with dependency injection, and binds gateway options for each message
 * type.
 */
using System;
using Microsoft.Extensions.DependencyInjection;

namespace Dispatch.IO.SSE;

public static class SseServiceCollectionExtensions
{
    public static IServiceCollection AddDispatchSse(this IServiceCollection services)
    {
        // One shared instance, so every resolver sees the same connection registry.
        services.AddSingleton<ISseConnectionManager, SseConnectionManager>();
        // Open generic: any IGateway<T> resolves a new SseGateway<T>.
        services.AddTransient(typeof(IGateway<>), typeof(SseGateway<>));
        return services;
    }

    public static IServiceCollection ConfigureSseGateway<TMessage>(
        this IServiceCollection services,
        Action<SseGatewayOptions<TMessage>> configure)
        where TMessage : class
    {
        // Runs when these options are first built for TMessage.
        services.Configure(configure);
        return services;
    }
}
