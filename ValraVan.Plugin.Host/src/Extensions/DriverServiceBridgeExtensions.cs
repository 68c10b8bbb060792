using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Manifest;
using ValraVan.Plugin.Host.Manifest;

namespace ValraVan.Plugin.Host.Extensions;

/// <summary>
/// DI extensions that bridge manifest-declared driver services (storage, sink, AI, identity)
/// into the global ISP via the DriverServiceRegistry.
/// </summary>
public static class DriverServiceBridgeExtensions
{
    /// <summary>
    /// Registers a bundled plugin instance AND marks it as a driver-service implementor.
    ///
    /// <para>The implementation is registered as a singleton and an initializer is added that
    /// <see cref="BundledDriverRegistrationGate"/> later feeds into the
    /// <see cref="DriverServiceRegistry"/>. Don't seed the registry directly — the gate owns
    /// the registration order.</para>
    ///
    /// <para>Service name is validated against <see cref="AllowedDriverServices.Services"/>;
    /// unknown names fail fast. This avoids silent typos creating a
    /// competing ISP for a service nobody resolves.</para>
    /// </summary>
    /// <typeparam name="TImpl">The concrete driver-service implementation.</typeparam>
    /// <param name="services">Service collection.</param>
    /// <param name="pluginName">Plugin name reported in diagnostics (e.g. <c>storage-postgresql</c>).</param>
    /// <param name="serviceName">Manifest service slot identifier; must be in <see cref="AllowedDriverServices.Services"/>.</param>
    /// <param name="priority">Manifest priority. Default 100.</param>
    /// <param name="fallback">Manifest fallback flag. Default <c>true</c>.</param>
    /// <returns>The service collection for chaining.</returns>
    /// <exception cref="ArgumentException">Service name not in <see cref="AllowedDriverServices.Services"/>.</exception>
    public static IServiceCollection AddBundledDriverPlugin<TImpl>(
        this IServiceCollection services,
        string pluginName,
        string serviceName,
        int priority = 100,
        bool fallback = true) where TImpl : class
    {
        // No health plugin, so the registered driver gets no active probe.
        return AddBundledDriverPluginCore<TImpl>(services, pluginName, serviceName, priority, fallback, healthPluginFactory: null);
    }

    /// <summary>
    /// Same as <see cref="AddBundledDriverPlugin{TImpl}"/>, but also registers a plugin whose
    /// health check is used as the driver's health probe.
    /// </summary>
    public static IServiceCollection AddBundledDriverPlugin<TImpl, THealthPlugin>(
        this IServiceCollection services,
        string pluginName,
        string serviceName,
        int priority = 100,
        bool fallback = true) where TImpl : class where THealthPlugin : class, IPlugin
    {
        // Checked here as well as in the core method, because AddSingleton below runs before the
        // core method's checks.
        ArgumentNullException.ThrowIfNull(services);
        // Register the health-plugin so the registry can pull a HealthCheck delegate from it
        // at registration time.
        services.AddSingleton<THealthPlugin>();
        return AddBundledDriverPluginCore<TImpl>(services, pluginName, serviceName, priority, fallback,
            healthPluginFactory: sp => (IPlugin)sp.GetRequiredService<THealthPlugin>());
    }

    /// <summary>
    /// Performs validation and registration only. Nothing here creates TImpl; the initializer's
    /// factory resolves it later, inside the gate.
    /// </summary>
    private static IServiceCollection AddBundledDriverPluginCore<TImpl>(
        this IServiceCollection services,
        string pluginName,
        string serviceName,
        int priority,
        bool fallback,
        Func<IServiceProvider, IPlugin>? healthPluginFactory) where TImpl : class
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginName);
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);

        // Validated against Services here, while the bridge looks the name up in ServiceTypes. A
        // name must appear in both to register and also be bridged.
        if (!AllowedDriverServices.Services.Contains(serviceName))
            throw new ArgumentException(
                $"Service '{serviceName}' is not in AllowedDriverServices. " +
                $"Add it to AllowedDriverServices.Services / .ServiceTypes first.", nameof(serviceName));

        // Implementation singleton — also resolvable as TImpl.
        services.AddSingleton<TImpl>();

        // Initializer: the registration gate resolves IEnumerable<BundledDriverPluginInitializer>
        // and registers each into the DriverServiceRegistry.
        var init = new BundledDriverPluginInitializer(
            PluginName: pluginName,
            Provision: new ServiceProvision
            {
                Service = serviceName,
                Priority = priority,
                Fallback = fallback
            },
            ImplementationFactory: sp => sp.GetRequiredService<TImpl>(),
            HealthPluginFactory: healthPluginFactory);

        // Added (not TryAdd) so consumers can call AddBundledDriverPlugin multiple times
        // and every initializer participates.
        services.AddSingleton(init);

        return services;
    }

    /// <summary>
    /// For each declared service, add a DI registration that resolves
    /// <see cref="DriverServiceRegistry"/> and routes the call through the registered provider.
    /// The registrations only ask the registry later during resolution.
    /// </summary>
    /// <returns>The service collection for chaining.</returns>
    public static IServiceCollection BridgeDriverServicesToDI(this IServiceCollection services)
    {
        // Only initializers registered as instances are seen, which is what the core method always
        // adds. Names are deduplicated case-insensitively, so two plugins for one service produce
        // a single bridge.
        ArgumentNullException.ThrowIfNull(services);

        // Collect the distinct service-name set from the registered initializers.
        var declaredServices = services
            .Where(d => d.ServiceType == typeof(BundledDriverPluginInitializer)
                     && d.ImplementationInstance is BundledDriverPluginInitializer)
            .Select(d => ((BundledDriverPluginInitializer)d.ImplementationInstance!).Provision.Service)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return BridgeDriverServicesToDI(services, declaredServices);
    }

    /// <summary>
    /// Bridge ONLY the specified services. Useful for tests, or for a host that wants to opt
    /// into specific planes (e.g. AI without also taking storage).
    /// </summary>
    /// <param name="services">Service collection.</param>
    /// <param name="serviceNames">Service names to bridge.</param>
    /// <returns>The service collection for chaining.</returns>
    /// <exception cref="ArgumentException">A requested service name is not in AllowedDriverServices.</exception>
    public static IServiceCollection BridgeDriverServicesToDI(
        this IServiceCollection services,
        IEnumerable<string> serviceNames)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(serviceNames);

        foreach (var name in serviceNames)
        {
            // The result of this lookup supplies the DI service type for the bridge registration.
            if (!AllowedDriverServices.ServiceTypes.TryGetValue(name, out var t))
                throw new ArgumentException($"Service '{name}' is not in AllowedDriverServices.", nameof(serviceNames));

            // Copies are held for the factory, which runs at first resolution, long after this
            // loop has finished.
            var capturedName = name;
            var capturedType = t;
            // Registered as a singleton, so the registry is consulted and the proxy decision is
            // made once. Both choices then stay fixed for the container's lifetime. Calling this
            // twice for a name adds two registrations, and the last one wins for single
            // resolution.
            services.AddSingleton(t, sp =>
            {
                // The gate must run before Resolve; otherwise the registry would be empty on first
                // use.
                var registry = EnsureDriversRegistered(sp);
                var reg = registry.Resolve(capturedName)
                          ?? throw new InvalidOperationException(
                              $"No driver plugin registered for {capturedName}. " +
                              $"Ensure a bundled plugin with \"provides\": " +
                              $"[{{ \"service\": \"{capturedName}\" }}] has been registered via " +
                              $"services.AddBundledDriverPlugin<TImpl>(\"name\", \"{capturedName}\"), " +
                              $"or that a scaffolded plugin providing this service has been discovered.");

                // Wrap with the outcome-recording proxy when a real sink is wired. Otherwise hand
                // back the raw implementation (the null sink records nothing; the proxy would only
                // add overhead).
                var sink = sp.GetService<IPluginOutcomeSink>();
                // The proxy is built only for a real sink. Any other sink, or none, returns the
                // bare implementation.
                if (sink is not null and not ValraVan.Plugin.Abstractions.NullPluginOutcomeSink)
                    return ValraVan.Plugin.Host.Manifest.DriverOutcomeRecordingProxy.Create(
                        capturedType, reg.Implementation, reg.PluginName, sink);

                return reg.Implementation;
            });
        }

        return services;
    }

    // Safety net: whichever driver service is resolved first triggers registration of all
    // bundled drivers through the gate before the registry is consulted.
    private static DriverServiceRegistry EnsureDriversRegistered(IServiceProvider sp)
    {
        // Both the registry and the gate must be registered elsewhere, or GetRequiredService
        // throws here.
        var registry = sp.GetRequiredService<DriverServiceRegistry>();
        var gate = sp.GetRequiredService<BundledDriverRegistrationGate>();
        gate.EnsureRegistered(sp, registry);
        return registry;
    }

    /// <summary>
    /// Captures the manifest provide() call for a bundled plugin without
    /// requiring the implementation to be created yet.
    /// </summary>
    internal sealed record BundledDriverPluginInitializer(
        string PluginName,
        ServiceProvision Provision,
        Func<IServiceProvider, object> ImplementationFactory,
        Func<IServiceProvider, IPlugin>? HealthPluginFactory = null);
}
