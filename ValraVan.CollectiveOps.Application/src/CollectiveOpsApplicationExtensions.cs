using ValraVan.CollectiveOps.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace ValraVan.CollectiveOps.Application;

/// <summary>
/// DI registration for the CollectiveOps application layer. Storage (the IEventStore the
/// repository needs) is registered separately, exactly like other capabilities.
/// </summary>
public static class CollectiveOpsApplicationExtensions
{
    public static IServiceCollection AddCollectiveOps(this IServiceCollection services)
    {
        // Always added, so calling this twice registers the driver registry twice. Scoped, like the
        // drivers it holds (the lifecycle driver reads the scoped scheme store).
        services.AddScoped<ICollectiveActionDriverRegistry, CollectiveActionDriverRegistry>();

        // Read-side projection — in-memory for now (tests / minimal host); swap a DB-backed
        // ICollectiveOpReadStore when added.
        services.TryAddSingleton<ICollectiveOpReadStore, InMemoryCollectiveOpReadStore>();

        // Event-sourced is the default ICollectiveOpRepository. ICollectiveOpReadStore
        // is optional — the repository degrades gracefully if it's absent.
        services.AddScoped<ICollectiveOpRepository, EventSourcedCollectiveOpRepository>();

        services.AddScoped<CollectiveOpLaunchHandler>();
        services.AddScoped<CollectiveOpApproveHandler>();
        services.AddScoped<CollectiveOpAsyncApproveHandler>();
        services.AddScoped<CollectiveOpStatusHandler>();
        // Operator close — COORDINATION_DESIGN.md §R12.
        services.AddScoped<CollectiveOpCloseHandler>();
        // Operator re-election — COORDINATION_DESIGN.md §R13.
        services.AddScoped<CollectiveOpReElectHandler>();

        // The coordinator — the single durable execution path by which an Active op's
        // members get driven (ApproveSubset → Handle). COORDINATION_DESIGN.md §R5.
        services.AddHostedService<CollectiveOpMemberWorker>();

        // Returns the same collection so registrations can be chained.
        return services;
    }
}
