using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using ValraVan.Storage.Abstractions;
namespace ValraVan.Storage.EfCore;

public static class EfCoreResilienceRegistration
{
    /// <summary>
    /// Adds resilience infrastructure (events, resilience policy) to the service container.
    /// </summary>
    public static IServiceCollection AddEfCoreResilience(this IServiceCollection services)
    {
        // Every registration uses TryAdd, so a service the caller registered earlier takes
        // precedence and calling this method twice has no effect.
        ArgumentNullException.ThrowIfNull(services);

        // Register StorageInfrastructureEvents so the container can inject it
        services.TryAddSingleton<StorageInfrastructureEvents>();

        // Also register the same instance as the interface for consumers that resolve by interface
        services.TryAddSingleton<IStorageInfrastructureEvents>(sp => sp.GetRequiredService<StorageInfrastructureEvents>());

        // Register resilience policy with a default options instance.
        services.TryAddSingleton<IResiliencePolicy>(sp =>
            new EfCoreResiliencePolicy(
                DefaultOptions(),
                sp.GetRequiredService<StorageInfrastructureEvents>(),
                sp.GetRequiredService<IProviderErrorDetector>()));

        return services;
    }

    // Returns the default resilience options.
    public static EfCoreResilienceOptions DefaultOptions()
    {
        // Bulkhead is off, so calls are not limited by concurrency. Deadlock retry is also
        // switched off in these options. Other settings keep the option types' defaults.
        return new EfCoreResilienceOptions
        {
            Bulkhead = { Enabled = false },
            EnableDeadlockRetry = false,
        };
    }
}
