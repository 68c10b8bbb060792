/*
 * Registers the plugin host's services in a dependency injection container, and separately adds a
 * hosted service that discovers plugins at startup. Every AddPluginHost overload ends in the one
 * that takes a LuaSandboxOptions instance, so defaults, a configure callback and a prebuilt object
 * all produce the same registrations. Several interfaces are wired to one concrete singleton so
 * that callers share its state. The discovery service scans the plugins directory once on start,
 * can switch on hot reload afterwards, and switches it off on stop.
 */
using ValraVan.Plugin.Host.Configuration;
using ValraVan.Plugin.Host.Consent;
using ValraVan.Plugin.Host.Dispatch;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Consent;
using ValraVan.Plugin.Abstractions.Manifest;
using ValraVan.Plugin.Abstractions.Operations;
using ValraVan.Plugin.Host.Manifest;
using ValraVan.Plugin.Host.Operations;
using ValraVan.Plugin.Host.Pipeline;
using ValraVan.Plugin.Host.Sandbox;
using ValraVan.Plugin.Host.Scripted;
using ValraVan.Plugin.Host.Signing;
using ValraVan.Plugin.Host.Verification;
using ValraVan.Configuration.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Plugin.Host;

public static class PluginHostExtensions
{
    public static IServiceCollection AddPluginHost(this IServiceCollection services)
    {
        // Uses a freshly constructed LuaSandboxOptions, so the sandbox runs with whatever defaults
        // that type sets.
        return AddPluginHost(services, new LuaSandboxOptions());
    }

    public static IServiceCollection AddPluginHost(
        this IServiceCollection services,
        LuaSandboxOptions sandboxOptions)
    {
        // Configuration
        services.AddSingleton(sandboxOptions);

        // Core services
        services.AddSingleton<IPluginLoader, PluginLoader>();
        // PluginHost is registered once, and IPluginHost and IPluginRegistry forward to it.
        // Registering each interface with its own type mapping would create separate PluginHost
        // instances with separate state.
        services.AddSingleton<PluginHost>();
        services.AddSingleton<IPluginHost>(sp => sp.GetRequiredService<PluginHost>());
        services.AddSingleton<IPluginRegistry>(sp => sp.GetRequiredService<PluginHost>());
        services.AddSingleton<ManifestLoader>();
        services.AddSingleton<IPluginAuditLog, PluginAuditLog>();
        services.AddSingleton<DriverServiceRegistry>();
        services.AddSingleton<ValraVan.Plugin.Host.Extensions.BundledDriverRegistrationGate>();

        // Sandbox services
        services.AddSingleton<IPluginCallAuditRing, InMemoryPluginCallAuditRing>();
        // TryAdd keeps any override store registered earlier. This default factory demands
        // IConfigurationStore, so resolving it throws when no configuration store is registered.
        services.TryAddSingleton<IPluginRateLimitOverrideStore>(sp =>
            new ConfigStoreRateLimitOverrideStore(
                sp.GetRequiredService<ValraVan.Configuration.Abstractions.IConfigurationStore>(),
                sp.GetRequiredService<ILogger<ConfigStoreRateLimitOverrideStore>>()));
        // GetService passes null for missing rate-limit options. The override store is requested
        // only when a configuration store exists, which keeps the default factory above from
        // throwing.
        services.AddSingleton<IPluginRateLimiter>(sp =>
            new SlidingWindowPluginRateLimiter(
                sp.GetService<IOptions<PluginRateLimits>>(),
                sp.GetService<ValraVan.Configuration.Abstractions.IConfigurationStore>() is not null
                    ? sp.GetService<IPluginRateLimitOverrideStore>()
                    : null));
        services.AddSingleton<PluginServiceContainerFactory>();
        services.AddSingleton<PluginConstructorAuditor>();
        // The constructor auditor singleton above is run through this hosted service when the host
        // starts.
        services.AddHostedService<PluginConstructorAuditHostedService>();
        services.AddOptions<PluginSigningOptions>();
        services.AddSingleton<IPluginSignatureVerifier, PluginSignatureVerifier>();

        // Bundled plugin SHA256 verification
        services.AddOptions<BundledPluginVerificationOptions>();
        services.AddSingleton<BundledPluginHashRegistry>();
        services.AddSingleton<PluginServiceBroker>();
        services.AddSingleton<IPluginServiceBroker>(sp => sp.GetRequiredService<PluginServiceBroker>());
        // The callback looks up the broker when it is invoked, not when the store is built. It
        // then calls InvalidatePlugin on the same broker singleton that IPluginServiceBroker
        // returns.
        services.AddSingleton<IPluginApprovalStore>(sp =>
            new FilePluginApprovalStore(
                FilePluginApprovalStore.GetDefaultFilePathPublic(),
                pluginName => sp.GetRequiredService<PluginServiceBroker>().InvalidatePlugin(pluginName)));

        // TryAdd lets an earlier IConsentStore registration win. Otherwise consent is kept in
        // plugin-consent.json inside a .valravan folder under the user's profile directory.
        services.TryAddSingleton<IConsentStore>(sp =>
            new FileConsentStore(System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".valravan", "plugin-consent.json")));
        services.AddOptions<ConsentEngineOptions>();
        services.AddSingleton<IConsentEngine, ConsentEngine>();
        services.AddSingleton<IConsentRuleMerger, ConsentRuleMerger>();
        services.AddSingleton<KeycloakOtpProvider>();
        // The Keycloak provider must be registered. The approval coordinator and IConfiguration
        // come from GetService, so the composite gets null when either is absent.
        services.AddSingleton<IOtpProvider>(sp => new CompositeOtpProvider(
            sp.GetRequiredService<KeycloakOtpProvider>(),
            sp.GetService<ValraVan.Application.Abstractions.Approval.IApprovalCoordinator>(),
            sp.GetRequiredService<ILogger<CompositeOtpProvider>>(),
            sp.GetService<Microsoft.Extensions.Configuration.IConfiguration>()));
        services.AddSingleton<ConsentMiddleware>();
        services.AddOptions<PluginConsentEnforcementOptions>();

        services.AddSingleton<TypedDispatchConsentGate>();
        services.AddSingleton<IPluginOperationRegistry, PluginOperationRegistry>();
        services.AddSingleton<IPluginSandboxDispatcher, PluginSandboxDispatcher>();
        services.AddSingleton<ValraVan.Plugin.Abstractions.Dispatch.IPluginDispatcher, PluginDispatcher>();
        services.AddSingleton<RedactionPipelineFilter>();
        services.AddSingleton<ResultSpillFilter>();
        services.AddSingleton<IPluginConfigurationService>(sp =>
            new PluginConfigurationService(sp.GetService<IConfigurationStore>()));

        return services;
    }

    /// <summary>
    /// Register plugin host with custom sandbox options.
    /// </summary>
    public static IServiceCollection AddPluginHost(
        this IServiceCollection services,
        Action<LuaSandboxOptions> configure)
    {
        // The callback runs immediately at registration time, before the container is built, so it
        // cannot use resolved services.
        var options = new LuaSandboxOptions();
        configure(options);
        return services.AddPluginHost(options);
    }

    public static IServiceCollection AddPluginDiscovery(
        this IServiceCollection services,
        string pluginsDirectory,
        bool enableHotReload = false)
    {
        // A factory is needed because the constructor takes a directory string and a flag that the
        // container cannot supply. Each call to AddPluginDiscovery adds one more hosted discovery
        // service.
        services.AddSingleton<IHostedService>(sp =>
            new PluginDiscoveryService(
                sp.GetRequiredService<IPluginLoader>(),
                pluginsDirectory,
                enableHotReload,
                sp.GetRequiredService<ILogger<PluginDiscoveryService>>()));

        return services;
    }
}

internal sealed class PluginDiscoveryService(
    IPluginLoader loader,
    string pluginsDirectory,
    bool enableHotReload,
    ILogger<PluginDiscoveryService> logger) : IHostedService
{
    private readonly IPluginLoader _loader = loader;
    private readonly string _pluginsDirectory = pluginsDirectory;
    private readonly bool _enableHotReload = enableHotReload;
    private readonly ILogger _logger = logger;

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // A null, empty or whitespace directory makes StartAsync log a warning and return, so no
        // discovery runs and hot reload is not enabled.
        if (string.IsNullOrWhiteSpace(_pluginsDirectory))
        {
            _logger.LogWarning("Plugins directory not configured, skipping discovery");
            return;
        }

        _logger.LogInformation("Discovering plugins from {Directory}", _pluginsDirectory);
        // Discovery finishes before hot reload is considered. If it throws or is cancelled, the
        // exception leaves StartAsync and hot reload stays off.
        var count = await _loader.DiscoverPluginsAsync(_pluginsDirectory, cancellationToken);
        _logger.LogInformation("Discovered {Count} plugins", count);

        if (_enableHotReload)
            _loader.EnableHotReload(_pluginsDirectory);
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // The decision rests only on the constructor flag, not on whether StartAsync actually
        // enabled hot reload.
        if (_enableHotReload)
            _loader.DisableHotReload();
        return Task.CompletedTask;
    }
}
