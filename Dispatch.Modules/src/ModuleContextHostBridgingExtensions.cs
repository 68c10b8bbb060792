using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace Dispatch.Modules;

/// <summary>
/// Convenience helpers for module authors who need host services present on the
/// module's own service collection. These helpers resolve services from the
/// host and register the resolved instances into the module's collection.
/// </summary>
public static class ModuleContextHostBridgingExtensions
{
    /// <summary>
    /// Mirrors the host's <see cref="ILoggerFactory"/> and the generic
    /// <see cref="ILogger{T}"/> resolver into the module's service collection,
    /// so module-side logging goes through the host's logging pipeline.
    ///
    /// <para>Call from inside <see cref="IModule.ConfigureServices"/>.</para>
    /// </summary>
    public static ModuleContext AddHostLogging(
        this ModuleContext context,
        IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(services);

        // Throws if the host has no ILoggerFactory; TryAdd keeps any logging registration the
        // module already made.
        var hostLoggerFactory = context.HostServices.GetRequiredService<ILoggerFactory>();
        services.TryAddSingleton(hostLoggerFactory);
        // Open generic so any ILogger of T resolves from the mirrored factory in the module's
        // container.
        services.TryAdd(ServiceDescriptor.Singleton(typeof(ILogger<>), typeof(Logger<>)));
        return context;
    }

    /// <summary>
    /// Best-effort mirror of any host service that is already registered. If
    /// the host did not register <typeparamref name="T"/>, the module's
    /// collection stays untouched. Useful for optional capabilities.
    /// </summary>
    /// <returns><c>true</c> when the host had the service and it was mirrored.</returns>
    public static bool BridgeHostService<T>(
        this ModuleContext context,
        IServiceCollection services)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(services);

        var resolved = context.HostServices.GetService<T>();
        if (resolved is null)
        {
            return false;
        }

        // The host instance itself is registered, so both containers share one object and the
        // module must not dispose it.
        services.TryAddSingleton(resolved);
        return true;
    }

    /// <summary>
    /// Mirror a host service into the module's container. Unlike
    /// <see cref="BridgeHostService{T}"/> (which bails when the host has not
    /// registered the type), this throws — for services the
    /// module cannot function without.
    /// </summary>
    /// <param name="hint">Optional extra context appended to the thrown
    /// exception.</param>
    public static ModuleContext BridgeRequiredHostService<T>(
        this ModuleContext context,
        IServiceCollection services,
        string? hint = null)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(services);

        // The optional hint is appended after a space only when non-empty.
        var resolved = context.HostServices.GetService<T>()
                       ?? throw new InvalidOperationException(
                           $"Host service '{typeof(T)}' is required by this module but is not registered on the host. " +
                           $"Register it on the host's service collection before calling AddModule()." +
                           (string.IsNullOrEmpty(hint) ? string.Empty : " " + hint));

        services.TryAddSingleton(resolved);
        return context;
    }
}
