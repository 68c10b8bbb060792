using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using ValraVan.Configuration.Abstractions;
using ValraVan.Plugin.Abstractions;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Plugin.Abstractions.Manifest;
using ValraVan.Plugin.Host.Inbox;
using ValraVan.Plugin.Host.SqlExplorer;
using ValraVan.Plugin.Host.Storage;
using ValraVan.Infrastructure.MultiTenant;
using Microsoft.Extensions.DependencyInjection;

namespace ValraVan.Plugin.Host.Manifest;

/// <summary>
/// Wraps a host <see cref="IServiceProvider"/> and exposes it as a
/// plugin's sandboxed service resolver. The provider is scoped to a
/// single plugin instance — its capabilities are baked in at
/// construction time and never change.
/// </summary>
/// <remarks>
/// <para>
/// This is what makes capability gating actually enforce something.
/// Without it, the host's master <see cref="IServiceProvider"/> would be
/// handed directly to plugins, and every manifest declaration would be
/// decoration. With it, each plugin resolves through a filter that
/// consults its declared capabilities at every
/// <see cref="GetService"/> call and routes each decision through
/// <see cref="IPluginAuditLog"/>.
/// </para>
/// <para>
/// <strong>Scoping vs singletons:</strong> A per-plugin
/// <see cref="IServiceScope"/> is spawned from the root <c>host</c>
/// provider. Singleton services (e.g. <c>ILogger&lt;T&gt;</c>,
/// <c>IHostApplicationLifetime</c>) resolved through the scope are still
/// the root instances. Scoped and transient services are resolved from the
/// per-plugin scope, giving DB-backed plugins a proper DI lifecycle. Callers
/// must wrap <see cref="FilteredServiceProvider"/> in a <c>using</c> block (or
/// call <see cref="Dispose"/> manually) so the scope is disposed when the
/// plugin is unloaded.
/// </para>
/// <para>
/// The filter provider is intentionally minimal: no service replacement,
/// no decoration, no implicit resolution. A plugin can either get an
/// allowed singleton/scoped/transient from the host's own container (in
/// which case the call passes through unchanged) or it gets null.
/// </para>
/// </remarks>
internal sealed class FilteredServiceProvider : IServiceProvider, IDisposable
{
    private readonly IServiceScope _scope;
    private readonly IServiceProvider _scopedProvider;
    private readonly string _pluginName;
    private readonly IReadOnlyList<PluginCapability> _capabilities;
    private readonly IPluginAuditLog _auditLog;
    private readonly Lazy<PluginHttpClientFactory?> _httpClientFactory;

    /// <summary>
    /// Capabilities are captured once here; a later manifest change has no effect on an existing
    /// provider, so a new instance is needed to pick it up.
    /// </summary>
    internal FilteredServiceProvider(
        IServiceProvider host,
        string pluginName,
        IReadOnlyList<PluginCapability> capabilities,
        IPluginAuditLog auditLog)
    {
        ArgumentNullException.ThrowIfNull(host);
        _pluginName = pluginName ?? throw new ArgumentNullException(nameof(pluginName));
        _capabilities = capabilities ?? throw new ArgumentNullException(nameof(capabilities));
        _auditLog = auditLog ?? throw new ArgumentNullException(nameof(auditLog));

        // One scope per plugin. The scope gives scoped/transient
        // services (IPluginRelationalStoreFactory, etc.) a proper
        // lifecycle boundary.
        //
        // Plugin lifecycle: flows through FilteredServiceProvider.Dispose(),
        // called by the host's plugin unloader. No manual disposal is
        // required from individual plugins.
        _scope = host.CreateScope();
        _scopedProvider = _scope.ServiceProvider;

        // IHttpClientFactory is host-scoped: the inner SocketsHttpHandler (with
        // its connection pool) is shared for the plugin's lifetime; a fresh
        // gated HttpClient wrapping it is returned per CreateClient call.
        _httpClientFactory = new Lazy<PluginHttpClientFactory?>(BuildHttpClientFactory);
    }

    /// <summary>
    /// Resolves <paramref name="serviceType"/> through the plugin's
    /// sandbox. Returns null when the capability gate fails, and
    /// records an audit entry either way.
    /// </summary>
    public object? GetService(Type serviceType)
    {
        ArgumentNullException.ThrowIfNull(serviceType);

        // Core infra always passes through — these are untagged
        // system-level services that don't represent a capability.
        if (serviceType == typeof(IPluginAuditLog) ||
            serviceType == typeof(IServiceProvider))
        {
            // Requests for IServiceProvider get this filter back, never the scoped provider, so a
            // plugin cannot resolve its way round the capability gate.
            return serviceType == typeof(IPluginAuditLog)
                ? _auditLog
                : this;
        }

        // Every branch below runs only after the capability check passes; a special-cased type
        // that is not allowed falls through to the denial at the end like any other.
        if (CapabilityServiceMap.IsServiceAllowed(serviceType, _capabilities))
        {
            // IPluginSecretProvider requires a plugin-scoped wrapper — do NOT
            // return the host interface directly. The wrapper enforces that
            // each Get call returns the correct plugin's secret.
            if (serviceType == typeof(IPluginSecretProvider))
            {
                // If no ISecretProvider is registered, control falls through to the generic path,
                // which resolves IPluginSecretProvider itself from the scope, possibly null, and
                // still logs a grant.
                var secretProviderImpl = _scopedProvider.GetService(typeof(ISecretProvider)) as ISecretProvider;
                if (secretProviderImpl is not null)
                {
                    _ = _auditLog.LogAsync(new PluginAuditEvent(
                        PluginName: _pluginName,
                        EventType: "service_granted",
                        Details: $"Resolved IPluginSecretProvider — scoped to plugin key"));
                    return new Secrets.PluginSecretProvider(secretProviderImpl, _pluginName);
                }
            }

            // Plugin-facing relational store = the host-owned
            // IPluginRelationalStoreFactory, bound to this plugin's key and
            // the current tenant. Deliberately NOT IDbContextFactory<T>: that
            // interface would leak a host-only package on to the plugin trust
            // boundary. Resolved by full name so this host class never names
            // ValraVan.Storage.EntityFramework.
            if (serviceType.FullName == "ValraVan.Storage.Abstractions.IPluginRelationalStore")
            {
                // Factory and tenant are both resolved from the per-plugin scope, so the tenant is
                // whatever ITenantContext reports for this scope when the store is first
                // requested.
                var storeFactory = _scopedProvider.GetService(
                    typeof(IPluginRelationalStoreFactory)) as IPluginRelationalStoreFactory;
                var tenantId = _scopedProvider.GetService(typeof(ITenantContext)) is ITenantContext tenantContext
                    ? tenantContext.Current?.TenantId
                    : null;
                // A blank or whitespace tenant id is treated the same as a missing one, so no
                // store is ever created without a tenant.
                if (storeFactory is null || string.IsNullOrWhiteSpace(tenantId))
                {
                    // Fail closed: no unscoped or wrongly-scoped store. A store
                    // without a resolved tenant would be a cross-tenant hole.
                    _ = _auditLog.LogAsync(new PluginAuditEvent(
                        PluginName: _pluginName,
                        EventType: "service_denied",
                        Details: storeFactory is null
                            ? "Denied IPluginRelationalStore — no IPluginRelationalStoreFactory registered"
                            : "Denied IPluginRelationalStore — current tenant could not be resolved (fail-closed)"));
                    return null;
                }

                _ = _auditLog.LogAsync(new PluginAuditEvent(
                    PluginName: _pluginName,
                    EventType: "service_granted",
                    Details: "Resolved IPluginRelationalStore — bound to plugin key + tenant, restricted DB role"));
                // The store is bound to the plugin name and the tenant at creation; a tenant
                // switch later needs a fresh resolve.
                return storeFactory.Create(_pluginName, tenantId);
            }

            // Inbox / sql-explorer service types are matched by FullName to keep Core EF types off the
            // plugin trust boundary. _scopedProvider supplies the host-side implementations.
            if (serviceType.FullName == "ValraVan.Plugin.Abstractions.Inbox.IPluginInboxEmitter")
            {
                // A missing IInboxProducer denies the emitter, while a missing
                // IInboxAggregateStore below is passed on as null and does not deny it.
                if (_scopedProvider.GetService(typeof(IInboxProducer)) is not IInboxProducer inboxProducer)
                {
                    _ = _auditLog.LogAsync(new PluginAuditEvent(PluginName: _pluginName, EventType: "service_denied",
                        Details: "Denied IPluginInboxEmitter — no IInboxProducer registered"));
                    return null;
                }

                _ = _auditLog.LogAsync(new PluginAuditEvent(PluginName: _pluginName, EventType: "service_granted",
                    Details: "Resolved IPluginInboxEmitter — Source locked to plugin key"));
                // Resolved after the grant is logged; may be null when no aggregate store is
                // registered.
                var aggregateStore = _scopedProvider.GetService(typeof(IInboxAggregateStore)) as IInboxAggregateStore;
                return new PluginInboxEmitterImpl(inboxProducer, _pluginName, aggregateStore);
            }

            if (serviceType.FullName == "ValraVan.Plugin.Abstractions.Services.ISqlReadQueryBroker")
            {
                // The broker is built over the host registry from the plugin's scope, so it shares
                // that scope's lifetime.
                if (_scopedProvider.GetService(typeof(IPluginRegistry)) is not IPluginRegistry pluginRegistry)
                {
                    _ = _auditLog.LogAsync(new PluginAuditEvent(PluginName: _pluginName, EventType: "service_denied",
                        Details: "Denied ISqlReadQueryBroker — no IPluginRegistry registered"));
                    return null;
                }

                _ = _auditLog.LogAsync(new PluginAuditEvent(PluginName: _pluginName, EventType: "service_granted",
                    Details: "Resolved ISqlReadQueryBroker — dispatches sql-explorer queries via IPluginRegistry"));
                return new SqlReadQueryBroker(pluginRegistry);
            }

            // IHttpClientFactory returns the host-scoped, capability-gated factory
            // (plugin-scoped from the start), NOT the shared host-core factory.
            if (serviceType == typeof(IHttpClientFactory))
            {
                if (_httpClientFactory.Value is null)
                {
                    _ = _auditLog.LogAsync(new PluginAuditEvent(PluginName: _pluginName, EventType: "service_denied",
                        Details: "Denied IHttpClientFactory — no http:outbound hosts declared"));
                    return null;
                }

                _ = _auditLog.LogAsync(new PluginAuditEvent(
                    PluginName: _pluginName,
                    EventType: "service_granted",
                    Details: "Resolved IHttpClientFactory — host-scoped to declared http:outbound hosts"));
                return _httpClientFactory.Value;
            }

            // Any other approved capability service comes from the plugin's scope.
            var svc = _scopedProvider.GetService(serviceType);
            _ = _auditLog.LogAsync(new PluginAuditEvent(
                PluginName: _pluginName,
                EventType: "service_granted",
                Details: $"Resolved {serviceType.Name} — allowed by capability"));
            return svc;
        }

        // Everything not allowed ends here: null plus a denial record naming the capability that
        // would have been needed.
        var requiredCategory = CapabilityServiceMap.DescribeRequiredCapability(serviceType);
        _ = _auditLog.LogAsync(new PluginAuditEvent(
            PluginName: _pluginName,
            EventType: "service_denied",
            Details: $"Denied {serviceType.Name} — requires capability '{requiredCategory}'"));

        return null;
    }

    /// <summary>
    /// Only "http:outbound" capabilities with a non-empty host count; category and detail compare
    /// case-insensitively, so "HTTP:Outbound" also qualifies.
    /// </summary>
    private PluginHttpClientFactory? BuildHttpClientFactory()
    {
        var allowedHosts = _capabilities
            .Where(static c =>
                string.Equals(c.Category, "http", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(c.Detail, "outbound", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrEmpty(c.Host))
            .Select(static c => c.Host!)
            .ToList();

        // Returning null, not an empty allow-list, keeps an unused handler from being built for
        // plugins that declared no outbound hosts.
        if (allowedHosts.Count == 0)
            return null;

        return new PluginHttpClientFactory(_pluginName, allowedHosts, _auditLog);
    }

    /// <summary>
    /// Releases the plugin's DI scope — called by the host on plugin unload.
    /// The inner <see cref="SocketsHttpHandler"/> shared with per-client
    /// <see cref="PluginHttpClientHandler"/> instances is also disposed here.
    /// </summary>
    public void Dispose()
    {
        // Checking IsValueCreated avoids building the factory and its SocketsHttpHandler only to
        // dispose it.
        if (_httpClientFactory.IsValueCreated)
            _httpClientFactory.Value?.Dispose();

        // Disposed last, after the HTTP factory, which does not come from this scope.
        _scope.Dispose();
    }

}
