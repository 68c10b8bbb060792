using Microsoft.Extensions.DependencyInjection;

namespace Dispatch.IO.RabbitMQ;

/// <summary>
/// Registers the RabbitMQ transport's connection, startup topology and health check.
/// </summary>
public static class RabbitMqServiceCollectionExtensions
{
    /// <summary>
    /// Adds the shared <see cref="RabbitMqConnectionManager"/>, the exchange-declaring
    /// <see cref="RabbitMqTopologyInitializer"/> and the "rabbitmq" readiness check.
    /// </summary>
    public static IServiceCollection AddDispatchRabbitMq(
        this IServiceCollection services,
        Action<RabbitMqTransportOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configure);

        services.Configure(configure);
        services.AddSingleton<RabbitMqConnectionManager>();
        services.AddHostedService<RabbitMqTopologyInitializer>();
        services.AddHealthChecks().AddCheck<RabbitMqHealthCheck>("rabbitmq", tags: ["ready", "messaging"]);
        return services;
    }
}
