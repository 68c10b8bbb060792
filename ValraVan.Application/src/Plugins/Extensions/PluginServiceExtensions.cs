using ValraVan.Application.Abstractions;
using ValraVan.Application.Plugins.Services;
using ValraVan.Plugin.Abstractions;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Plugins.Extensions;

/// <summary>
/// Extension methods for configuring plugin services in the application layer.
/// </summary>
public static class PluginServiceExtensions
{
    /// <summary>
    /// Add plugin system services to the service collection.
    /// </summary>
    public static IServiceCollection AddPluginSystem(this IServiceCollection services)
    {
        // Registers ONLY the app-layer runtime services (cache + scope-expansion).
        // No IUserCredentialResolver is registered here.

        services.AddSingleton<IPluginCacheService, PluginCacheService>();
        // Singleton is required: the service keeps its state in instance fields, and a scoped
        // registration would forget it after each request.
        services.AddSingleton<IScopeExpansionService, ScopeExpansionService>();

        return services;
    }

    /// <summary>
    /// Register the platform-side analytics sink for plugin-invocation summaries.
    /// Plugins resolve <see cref="IPluginOutcomeSink"/> from DI.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Registered as a singleton backed by the application
    /// <c>IToolAnalyticsStore</c> when one is present; otherwise resolves the
    /// no-op sink so plugins always get a non-null instance.
    /// </para>
    /// </remarks>
    public static IServiceCollection AddPluginOutcomeSink(this IServiceCollection services)
    {
        // The store is looked up when the sink is first resolved, so an IToolAnalyticsStore
        // registered after this call is still picked up.
        services.AddSingleton<IPluginOutcomeSink>(sp =>
        {
            var analyticsStore = sp.GetService<IToolAnalyticsStore>();
            return analyticsStore is not null
                ? new AnalyticsPluginOutcomeSink(analyticsStore, sp.GetRequiredService<ILogger<AnalyticsPluginOutcomeSink>>())
                : NullPluginOutcomeSink.Instance;
        });
        return services;
    }

    /// <summary>
    /// Add plugin system services with custom options.
    /// </summary>
    public static IServiceCollection AddPluginSystem(
        this IServiceCollection services,
        Action<PluginLoadingOptions> configure)
    {
        var options = new PluginLoadingOptions();
        // The configure callback runs right away and the resulting options instance is then
        // registered.
        configure(options);

        services.AddSingleton(options);
        services.AddPluginSystem();

        return services;
    }

    /// <summary>
    /// Register a plugin instance.
    /// </summary>
    public static IServiceCollection AddPlugin<TPlugin>(this IServiceCollection services)
        where TPlugin : class, IPlugin
    {
        // AddSingleton appends, so repeated calls register several plugins; GetServices<IPlugin>
        // returns them all.
        services.AddSingleton<IPlugin, TPlugin>();
        return services;
    }

    /// <summary>
    /// Register a plugin with a factory.
    /// </summary>
    public static IServiceCollection AddPlugin<TPlugin>(
        this IServiceCollection services,
        Func<IServiceProvider, TPlugin> factory)
        where TPlugin : class, IPlugin
    {
        services.AddSingleton<IPlugin>(factory);
        return services;
    }

    /// <summary>
    /// Configure plugin registry.
    /// </summary>
    public static IServiceCollection ConfigurePluginRegistry(
        this IServiceCollection services,
        Action<IPluginRegistry>? configure = null)
    {
        // This registers a second IPluginRegistry factory that resolves IPluginRegistry itself. If
        // it is the last registration, resolving it recurses into itself, so another registration
        // must serve as the inner one.
        services.AddSingleton(sp =>
        {
            var registry = sp.GetRequiredService<IPluginRegistry>();

            // Register all injected plugins
            var plugins = sp.GetServices<IPlugin>();
            foreach (var plugin in plugins)
            {
                registry.Register(plugin);
            }

            // Run additional configuration
            configure?.Invoke(registry);

            return registry;
        });

        return services;
    }
}

/// <summary>
/// Options for plugin loading.
/// </summary>
public class PluginLoadingOptions
{
    /// <summary>
    /// Gets or sets the plugins directory.
    /// </summary>
    public string? PluginsDirectory { get; set; }

    /// <summary>
    /// Gets or sets the search pattern for plugin assemblies.
    /// </summary>
    public string SearchPattern { get; set; } = "*.Plugin*.dll";

    /// <summary>
    /// Gets or sets whether to enable hot reload.
    /// </summary>
    public bool EnableHotReload { get; set; }

    /// <summary>
    /// Gets or sets additional shared assemblies.
    /// </summary>
    public List<string> AdditionalSharedAssemblies { get; set; } = [];
}
