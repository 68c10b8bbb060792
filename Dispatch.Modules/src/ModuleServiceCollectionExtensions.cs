using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Dispatch.Modules;

/// <summary>
/// Service collection extensions for registering Dispatch.IO modules.
/// </summary>
public static class ModuleServiceCollectionExtensions
{
    /// <summary>
    /// Registers Dispatch.IO modules infrastructure into the service collection.
    /// Returns a builder for adding modules.
    /// </summary>
    public static ModuleHostBuilder AddDispatchModules(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // The registry is created here as an instance so that AddDispatchModulesHealthChecks can
        // later read it back from the service descriptor before the provider is built.
        var registry = new ModuleRegistry();

        // TryAdd means a second call keeps the first registry and discards this new one.
        services.TryAddSingleton(registry);
        services.TryAddSingleton<ModuleBus>();
        // The interface resolves to the concrete singleton, so both names share one bus instance.
        services.TryAddSingleton<IModuleBus>(sp => sp.GetRequiredService<ModuleBus>());
        services.TryAddSingleton<ModuleHost>();
        // Forwarded to the concrete host so the interface, the hosted service and this
        // registration all use the same instance.
        services.TryAddSingleton<IModuleHost>(sp => sp.GetRequiredService<ModuleHost>());
        services.TryAddSingleton<IModuleTopologyProvider, InProcessModuleTopologyProvider>();

        // Register as hosted service so modules start with the application
        services.AddHostedService(sp => sp.GetRequiredService<ModuleHost>());

        return new ModuleHostBuilder(services);
    }

    /// <summary>
    /// Registers Dispatch.IO modules with configuration-based topology.
    /// Reads module topology from IConfiguration.
    /// </summary>
    public static ModuleHostBuilder AddDispatchModulesWithTopology(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);

        // The defaults are registered first so the removal below has an in-process provider to
        // replace.
        var builder = services.AddDispatchModules();

        // Replace the default topology provider with configuration-based one
        services.RemoveAll<IModuleTopologyProvider>();
        // Registered as a fixed instance, so the configuration is captured now rather than
        // resolved per scope.
        services.AddSingleton<IModuleTopologyProvider>(
            new ConfigurationModuleTopologyProvider(configuration));

        return builder;
    }

    /// <summary>
    /// Registers health checks for all registered modules.
    /// Each module gets its own health check reporting its <see cref="ModuleState"/>.
    /// Call this after <see cref="AddDispatchModules"/>.
    /// </summary>
    public static IServiceCollection AddDispatchModulesHealthChecks(
        this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // Only the first ModuleRegistry descriptor is used; a factory- or type-based registration
        // has no instance and fails the null check below.
        var registry = (services.FirstOrDefault(d => d.ServiceType == typeof(ModuleRegistry))
            ?? throw new InvalidOperationException(
                "Call AddDispatchModules() before AddDispatchModulesHealthChecks()."))
            .ImplementationInstance as ModuleRegistry;

        if (registry is null)
        {
            throw new InvalidOperationException(
                "ModuleRegistry must be registered as a concrete instance. Use AddDispatchModules().");
        }

        var healthBuilder = services.AddHealthChecks();

        // Modules are read at this moment, so modules added after this call get no health check.
        foreach (var registration in registry.Registrations)
        {
            var name = registration.Module.Name;
            // The type is captured for the topology provider, which decides per module type.
            var moduleType = registration.Module.GetType();

            healthBuilder.Add(new HealthCheckRegistration(
                name: $"module:{name}",
                factory: sp => new ModuleHealthCheck(
                    sp.GetRequiredService<IModuleHost>(),
                    name,
                    sp.GetService<IModuleTopologyProvider>(),
                    moduleType),
                failureStatus: default,
                tags: ["module", "dispatch.io"]));
        }

        return services;
    }
}
