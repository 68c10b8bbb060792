using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Host.Manifest;

namespace ValraVan.Plugin.Host.Extensions;

/// <summary>
/// Registration gate that registers bundled drivers BEFORE driver-group services
/// are resolved.
///
/// The first driver-group service resolution registers all
/// <see cref="DriverServiceBridgeExtensions.BundledDriverPluginInitializer"/>
/// entries into the <see cref="DriverServiceRegistry"/>, in the order they were
/// added to the container.
/// </summary>
internal sealed class BundledDriverRegistrationGate
{
    // Flag set under _registrationLock; callers wait for the first registration to finish.
    private int _registered;
    private readonly object _registrationLock = new();

    /// <summary>
    /// Called internally before resolving driver-grouped services. Idempotent (flag +
    /// early return).
    /// </summary>
    public void EnsureRegistered(IServiceProvider sp, DriverServiceRegistry registry)
    {
        // "First caller wins"; other callers wait for the lock, then see 1 and return.
        lock (_registrationLock)
        {
            if (Interlocked.CompareExchange(ref _registered, 1, 0) != 0)
                return;

            // Initializers are enumerated in container registration order, so registry.Register sees
            // plugins in the order the Add calls were made.
            var initializers = sp.GetServices<DriverServiceBridgeExtensions.BundledDriverPluginInitializer>();
            var logger = sp.GetService<ILogger<BundledDriverRegistrationGate>>();

            foreach (var init in initializers)
            {
                // The flag is already set, so a failed initializer is never retried. Its service stays
                // unresolvable until the process restarts.
                try
                {
                    var impl = init.ImplementationFactory(sp);
                    // Resolving the implementation here is the moment TImpl is first constructed, so
                    // constructor failures land in the catch below.
                    registry.Register(init.PluginName, init.Provision, impl, BuildHealthProbe(init, sp, logger));
                }
                catch (Exception ex)
                {
                    // One bad initializer does not prevent other services or plugins from registering.
                    // Resolution will surface a clear failure later for a missing driver service.
                    logger?.LogError(ex,
                        "BundledDriverRegistrationGate: initializer for plugin {Plugin} service {Service} threw — skipping; bridge resolution for this service will fail until restart",
                        init.PluginName, init.Provision.Service);
                }
            }
        }
    }

    /// <summary>
    /// Builds a health-probe delegate from a plugin's
    /// <see cref="IPlugin.HealthCheckAsync"/>. Returns null if the initializer
    /// didn't supply a health-plugin factory or the factory threw.
    /// </summary>
    private static Func<CancellationToken, Task<bool>>? BuildHealthProbe(
        DriverServiceBridgeExtensions.BundledDriverPluginInitializer init,
        IServiceProvider sp,
        ILogger? logger)
    {
        // Only the two-type overload supplies a factory.
        if (init.HealthPluginFactory is null)
            return null;

        try
        {
            var plugin = init.HealthPluginFactory(sp);
            // Returns a bound method delegate, so the probe keeps the resolved plugin instance
            // alive.
            return plugin.HealthCheckAsync;
        }
        catch (Exception ex)
        {
            // If the plugin's factory throws at registration time (e.g. it depends
            // on something not wired), register without an active probe. Log at
            // Warning so it's still visible.
            logger?.LogWarning(ex,
                "BundledDriverRegistrationGate: health-plugin wrapper for {Plugin} threw — registering driver without an active probe",
                init.PluginName);
            // A failing health plugin still lets the driver register, just without a probe.
            return null;
        }
    }
}
