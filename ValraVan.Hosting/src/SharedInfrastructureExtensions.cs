/*
 * Registers the infrastructure every host shares and offers two alternative ways to wire the
 * messaging bus. Tenant options are bound first. An InfrastructureBuilder then adds Redis, EF Core
 * domain stores and ClickHouse analytics, followed by the focus-memory bindings that span those
 * stores. The RabbitMQ transport registers only the event bus, while the in-memory one registers
 * both the service bus and the event bus; each bus interface resolves to its transport singleton.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Dispatch.IO;
using Dispatch.IO.RabbitMQ;
using ValraVan.Ambient.Abstractions.Hosting;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Focus;
using ValraVan.Infrastructure;
using ValraVan.Infrastructure.ClickHouse;

namespace ValraVan.Hosting;

/// <summary>
/// The infrastructure registrations every host shares, and the two message transports it can choose between.
/// </summary>
public static class SharedInfrastructureExtensions
{
    public static IServiceCollection AddSharedInfrastructure(this IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<TenantHostingOptions>(configuration.GetSection("Tenant"));

        var infra = new InfrastructureBuilder(services, configuration);
        infra.UseRedis();
        infra.UseEfCoreDomainStores();
        infra.UseClickHouseAnalytics();
        ComposeCrossTechBindings(infra);

        return services;
    }

    /// <summary>
    /// Bindings that span more than one store technology: the focus memory store aggregates them behind a singleton proxy.
    /// </summary>
    private static void ComposeCrossTechBindings(InfrastructureBuilder infra)
    {
        // The aggregate is scoped, but consumers receive IFocusMemoryStore as a singleton: the
        // interface resolves to the one registered proxy instance.
        infra.Services.AddScoped<AggregateFocusMemoryStore>();
        infra.Services.AddSingleton<ScopedFocusMemoryStoreProxy<AggregateFocusMemoryStore>>();
        infra.Services.AddSingleton<IFocusMemoryStore>(sp => sp.GetRequiredService<ScopedFocusMemoryStoreProxy<AggregateFocusMemoryStore>>());
    }

    public static IServiceCollection AddDispatchRabbitMqTransport(this IServiceCollection services, IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);

        services.AddDispatchRabbitMq(o =>
        {
            o.CommandExchange = "integration-commands";
            o.EventExchange = "integration-events";
            // The RabbitMQ section is bound after the defaults, so configuration can override
            // either exchange name, and absent keys keep the defaults.
            configuration.GetSection("RabbitMQ").Bind(o);
        });
        services.Configure<RabbitMqRetryOptions>(configuration.GetSection("RabbitMQ:Retry"));
        // As with the in-process transport, the bus interface forwards to the transport singleton.
        services.AddSingleton<IEventBusTransport, RabbitMqEventBusTransport>();
        // The factory returns the registered transport rather than a second instance, so IEventBus
        // and IEventBusTransport share one object.
        services.AddSingleton<IEventBus>(sp => sp.GetRequiredService<IEventBusTransport>());

        return services;
    }

    public static IServiceCollection AddDispatchInMemoryTransport(this IServiceCollection services)
    {
        services.AddSingleton<IServiceBusTransport, InMemoryServiceBusTransport>();
        services.AddSingleton<IServiceBus>(sp => sp.GetRequiredService<IServiceBusTransport>());
        services.AddSingleton<IEventBusTransport, InMemoryEventBusTransport>();
        services.AddSingleton<IEventBus>(sp => sp.GetRequiredService<IEventBusTransport>());

        return services;
    }
}
