/*
 * Keeps one shared registry of saga routes in the service collection and adds the saga
 * infrastructure only on the first call. AddDispatchSaga runs the caller's configure delegate and
 * builds the registration, which throws when no starter route was declared. It then appends the
 * registration to that registry. The registry is registered as a ready instance, so registrations
 * added later still reach the built container.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Dispatch.IO.Saga;

/// <summary>
/// Registers Dispatch sagas and their infrastructure (coordinator, state store, timeout and
/// tombstone stores and hosted timeout scheduler).
/// </summary>
public static class SagaServiceCollectionExtensions
{
    /// <summary>
    /// Registers a saga, its default state store and its message routes.
    /// </summary>
    public static IServiceCollection AddDispatchSaga<TSaga, TState>(
        this IServiceCollection services,
        Action<SagaConfigurator<TSaga, TState>> configure,
        Action<SagaSchedulerOptions>? configureScheduler = null)
        where TSaga : SagaBase<TState>
        where TState : class, ISagaState, new()
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configure);

        RegisterCoreInfrastructure(services, configureScheduler);
        services.TryAddScoped<TSaga>();

        // Default in-memory state store (production apps should replace with a durable store).
        services.TryAddSingleton<ISagaStateStore<TState>, InMemorySagaStateStore<TState>>();

        var configurator = new SagaConfigurator<TSaga, TState>();
        configure(configurator);

        GetOrAddRegistry(services).Add(configurator.Build());

        return services;
    }

    internal static void RegisterCoreInfrastructure(IServiceCollection services, Action<SagaSchedulerOptions>? configureScheduler)
    {
        GetOrAddRegistry(services);

        // The registered options show that the infrastructure is already present, so a
        // configureScheduler passed to any later call is ignored.
        if (services.Any(d => d.ServiceType == typeof(SagaSchedulerOptions)))
            return;

        var options = new SagaSchedulerOptions();
        configureScheduler?.Invoke(options);
        options.Validate();

        services.AddSingleton(options);
        services.TryAddSingleton<KeyedAsyncLock>();
        services.TryAddSingleton<ISagaTimeoutStore, InMemorySagaTimeoutStore>();
        // The factory captures the validated options, so tombstones use the configured retention
        // period.
        services.TryAddSingleton<ISagaTombstoneStore>(_ => new InMemorySagaTombstoneStore(options.TombstoneRetention));
        services.TryAddSingleton<ISagaCoordinator, SagaCoordinator>();
        services.AddSingleton<SagaTimeoutScheduler>();
        // Resolving through the singleton makes the hosted service the same scheduler instance
        // that other services receive.
        services.AddHostedService(sp => sp.GetRequiredService<SagaTimeoutScheduler>());
    }

    private static SagaRegistry GetOrAddRegistry(IServiceCollection services)
    {
        foreach (var descriptor in services)
        {
            // Only instance-based registrations match here; a registry added by type or by factory
            // is not found, and a second one gets added.
            if (descriptor.ServiceType == typeof(SagaRegistry) && descriptor.ImplementationInstance is SagaRegistry existing)
                return existing;
        }

        var registry = new SagaRegistry();
        services.AddSingleton(registry);
        return registry;
    }
}
