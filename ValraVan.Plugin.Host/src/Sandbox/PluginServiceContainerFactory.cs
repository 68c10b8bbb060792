using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ValraVan.Configuration.Abstractions;
using ValraVan.Identity.Abstractions;
using ValraVan.Application.Abstractions.Plugins;
using ValraVan.Plugin.Abstractions;

namespace ValraVan.Plugin.Host.Sandbox;

/// <summary>
/// Builds a namespace-scoped <see cref="IServiceProvider"/> per plugin so a plugin
/// gets namespace-scoped <see cref="IConfigurationStore"/> /
/// <see cref="IUserCredentialResolver"/> instances that physically cannot read or
/// write any other plugin's namespace. Naming the boundary "container" rather
/// than "sandbox" because the isolation is namespace-scoped, not memory-isolated
/// (in-process plugins share a CLR).
///
/// <para>Hardening: after binding the namespaced services, the
/// container explicitly RE-REGISTERS the host's <see cref="ISecretStore"/>
/// and <c>IHostEnvironment</c> entries to a fail-loud stub so any attempt
/// by a plugin to resolve them directly throws
/// <see cref="PluginSandboxViolationException"/> naming the offending type
/// and the safe alternative. Without this belt-and-braces step, a plugin
/// could still resolve the host instance by accidentally pulling from the
/// outer container (some DI hosts allow nested containers to fall back).
/// The structural namespace check on every store method is the first line
/// of defense; the type-level swap here closes the fallback path.</para>
/// </summary>
public sealed class PluginServiceContainerFactory
{
    /// <summary>
    /// Host provider is kept for resolving shared and wrapped host services on every Build call; it
    /// is never handed to the plugin container except through the configure callback.
    /// </summary>
    private readonly IServiceProvider _hostServices;
    /// <summary>
    /// Audit ring and rate limiter are optional: when the host registers neither, Build wraps
    /// stores with the namespace layer only.
    /// </summary>
    private readonly IPluginCallAuditRing? _auditRing;
    private readonly IPluginRateLimiter? _rateLimiter;
    /// <summary>
    /// Keyed case-insensitively, so "Foo" and "foo" share one capabilities entry; a second Build
    /// for the same key overwrites the first snapshot.
    /// </summary>
    private readonly ConcurrentDictionary<string, PluginCapabilities> _capabilities = new(StringComparer.OrdinalIgnoreCase);

    public PluginServiceContainerFactory(IServiceProvider hostServices)
    {
        _hostServices = hostServices ?? throw new ArgumentNullException(nameof(hostServices));
        _auditRing = hostServices.GetService<IPluginCallAuditRing>();
        _rateLimiter = hostServices.GetService<IPluginRateLimiter>();
    }

    /// <summary>Capabilities snapshot built per plugin at install time. Null if the
    /// plugin's namespace container has not been built yet.</summary>
    public PluginCapabilities? GetCapabilities(string pluginKey) =>
        _capabilities.TryGetValue(pluginKey, out var caps) ? caps : null;

    /// <summary>Read-only snapshot of every plugin's capabilities — diagnostic surface.</summary>
    public IReadOnlyDictionary<string, PluginCapabilities> AllCapabilities => _capabilities;

    /// <summary>
    /// Forbidden host types the plugin sandbox refuses to resolve. Adding
    /// to this list is the secure default whenever a new host abstraction
    /// shouldn't be reachable from a plugin container.
    /// </summary>
    private static readonly string[] ForbiddenTypeNames =
    {
        "ValraVan.Identity.Abstractions.ISecretStore",
        "Microsoft.Extensions.Hosting.IHostEnvironment",
    };

    /// <summary>
    /// Build a per-plugin service provider. The returned provider MUST be disposed when
    /// the plugin is stopped — leaking a container leaks whatever HTTP clients or
    /// scoped services the plugin allocated.
    ///
    /// <para>The supplied <paramref name="configure"/> callback receives the new
    /// <see cref="IServiceCollection"/> AFTER the namespace bindings have been
    /// registered — so the callback can re-bind a service to a stricter view,
    /// not just add new singletons.</para>
    /// </summary>
    public IServiceProvider Build(
        string pluginKey,
        string configNamespace,
        Action<IServiceCollection, IServiceProvider>? configure = null)
    {
        // Both values feed the namespace wrappers and the capabilities map, so blank keys are
        // refused before any registration happens.
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(configNamespace);

        var services = new ServiceCollection();

        // Logging + HttpClientFactory are shared with the host process:
        // bind the host's instances directly.
        services.AddSingleton<IHttpClientFactory>(_hostServices.GetRequiredService<IHttpClientFactory>());
        // Host logger factory is shared, so plugin log output goes through the host's providers
        // and filters.
        services.AddSingleton<ILoggerFactory>(_hostServices.GetRequiredService<ILoggerFactory>());
        // Open generic registration lets a plugin resolve ILogger<T> for any T from the shared
        // factory.
        services.AddSingleton(typeof(ILogger<>), typeof(Logger<>));

        // IConfiguration — namespace-scoped read view.
        var hostConfig = _hostServices.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>();
        // Plugin sees only the configNamespace slice of host configuration, not the whole tree.
        services.AddSingleton<Microsoft.Extensions.Configuration.IConfiguration>(
            new NamespacedConfiguration(hostConfig, configNamespace));

        // IConfigurationStore — namespace-scoped. If the host hasn't registered one, we
        // skip; the plugin must use IConfiguration for read-only access. The structural
        // namespace check inside NamespacedConfigurationStore refuses any logical key
        // outside the plugin's namespace.
        var hostStore = _hostServices.GetService<IConfigurationStore>();
        if (hostStore is not null)
        {
            // Wrapping order is namespace, then audit, then rate limit, so the rate check runs
            // first on each call and a throttled call is neither audited nor forwarded.
            IConfigurationStore wrapped = new NamespacedConfigurationStore(hostStore, pluginKey);
            if (_auditRing is not null)
                wrapped = new AuditingConfigurationStore(wrapped, _auditRing, pluginKey);
            if (_rateLimiter is not null)
                wrapped = new RateLimitedConfigurationStore(wrapped, _rateLimiter, pluginKey);
            services.AddSingleton<IConfigurationStore>(wrapped);
        }

        // IUserCredentialResolver — per-(user, plugin) credentials. Same fallback rule:
        // skipped if not registered (no per-user credentials surface in this host).
        var hostResolver = _hostServices.GetService<IUserCredentialResolver>();
        if (hostResolver is not null)
        {
            // Same layering as the configuration store: the outermost rate-limit layer rejects
            // before the audit layer records anything.
            IUserCredentialResolver wrapped = new NamespacedUserCredentialResolver(hostResolver, pluginKey);
            if (_auditRing is not null)
                wrapped = new AuditingUserCredentialResolver(wrapped, _auditRing, pluginKey);
            if (_rateLimiter is not null)
                wrapped = new RateLimitedUserCredentialResolver(wrapped, _rateLimiter, pluginKey);
            services.AddSingleton<IUserCredentialResolver>(wrapped);
        }

        // Capabilities snapshot — built here once, surfaced on the plugin instance.
        _capabilities[pluginKey] = new PluginCapabilities(
            ConfigNamespace: configNamespace,
            HasUserCredentialResolver: hostResolver is not null,
            HasConfigurationStore: hostStore is not null,
            ForbiddenTypes: ForbiddenTypeNames);

        // Let the plugin host register its plugin-specific services on top of the namespace bindings.
        configure?.Invoke(services, _hostServices);

        // ─── Sandbox hardening: re-register forbidden host types to fail-loud stubs ───
        // After the plugin's own bindings are in place, force-replace any
        // ISecretStore / IHostEnvironment descriptors with stub services that
        // throw PluginSandboxViolationException on resolution. This is the
        // belt-and-braces enforcement: even if a plugin somehow gets past the
        // structural namespace check (e.g. by resolving the outer container's
        // entry through a fallback), the resolved instance is the stub.
        RegisterForbidden(services, pluginKey, "ValraVan.Identity.Abstractions.ISecretStore",
            safeAlternative: "use IUserCredentialResolver or IConfigurationStore — both wrapped to your plugin's namespace");
        // These stubs are added after configure runs, so the provider sees them as the last
        // descriptors for these types and resolves them ahead of anything the callback registered.
        RegisterForbidden(services, pluginKey, "Microsoft.Extensions.Hosting.IHostEnvironment",
            safeAlternative: "host-process metadata is not exposed to plugins; declare any needed values in your manifest.requiredConfig");

        // Scope validation makes the provider throw when a scoped service is resolved from the
        // root provider, instead of silently keeping it alive for the provider's lifetime.
        return services.BuildServiceProvider(validateScopes: true);
    }

    /// <summary>
    /// Force-replace the descriptor for <paramref name="typeName"/> with one
    /// whose factory throws <see cref="PluginSandboxViolationException"/> on
    /// resolution. If the type isn't loaded in this AppDomain (the plugin's
    /// dependencies don't reference it), no descriptor is registered.
    /// </summary>
    private static void RegisterForbidden(IServiceCollection services, string pluginKey, string typeName, string safeAlternative)
    {
        // Lookup is by name, so this project need not reference the hosting assembly; if no loaded
        // assembly defines the type, nothing is registered for it.
        var type = ResolveTypeByName(typeName);
        if (type is null) return;

        // The factory closes over the plugin key and the messages, so the exception names the
        // plugin that asked for the type.
        services.Add(new ServiceDescriptor(type, _ =>
        {
            throw new PluginSandboxViolationException(pluginKey, typeName, safeAlternative);
        }, ServiceLifetime.Singleton));
    }

    private static Type? ResolveTypeByName(string fullName)
    {
        // Only assemblies already loaded into the process are searched; the first match wins.
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            var t = asm.GetType(fullName);
            if (t is not null) return t;
        }
        return null;
    }
}
