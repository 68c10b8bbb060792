/*
 * Registers the EF Core-backed domain stores on an InfrastructureBuilder and returns the same
 * builder so further calls can chain. It adds event serialization for the domain event types found
 * in the assembly containing ThreadCreatedEvent, scoped repository bindings for each domain
 * abstraction, and two hosted services that log the resolved event store and domain store types at
 * startup.
 */
using ValraVan.Domain.Entities;
using ValraVan.Domain.Events;
using ValraVan.Domain.Repositories;
using ValraVan.Infrastructure.Repositories;
using ValraVan.Infrastructure.Stores;
using ValraVan.Application.Abstractions;
using ValraVan.Storage.Abstractions;
using ValraVan.Storage.Serialization;
using ValraVan.Storage.EfCore;

using Microsoft.Extensions.DependencyInjection;

namespace ValraVan.Infrastructure;

public static class InfrastructureBuilderEfCoreStoreExtensions
{
    public static InfrastructureBuilder UseEfCoreDomainStores(this InfrastructureBuilder builder)
    {
        var services = builder.Services;

        // Event serialization — register domain events and serializer
        services.AddEventSerialization(registry =>
        {
            registry.RegisterEventsFromAssembly(typeof(ThreadCreatedEvent).Assembly, null);
        });

        // Repository implementations — scoped per unit of work
        services.AddScoped<IExperienceCategoryRepository, EfCoreExperienceCategoryRepository>();
        services.AddScoped<IConversationCacheRepository, EfCoreConversationCacheRepository>();
        services.AddScoped<IToolDefinitionStore, EfCoreToolDefinitionStore>();
        services.AddScoped<IAgentThreadRepository, EfCoreAgentThreadRepository>();
        services.AddScoped<IExperienceRepository, EfCoreExperienceRepository>();
        services.AddScoped<IExperiencePsoUpdater, EfCoreExperiencePsoUpdater>();
        services.AddScoped<IFocusRepository, EventSourcedFocusRepository>();
        services.AddScoped<IRepository<Tenant>, EfCoreRepository<Tenant>>();

        // Report the resolved event-store implementation at startup — the visibility point for which
        // truth tier the assembled host bound.
        services.AddHostedService<EventStoreStartupAnnouncer>();

        // This announcer resolves six of the bindings above (every one except the PSO updater and
        // the focus repository), so removing any of those six makes host startup fail.
        services.AddHostedService<DomainStoreStartupAnnouncer>();

        return builder;
    }
}
