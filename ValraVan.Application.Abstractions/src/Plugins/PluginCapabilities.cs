namespace ValraVan.Application.Abstractions.Plugins;

/// <summary>
/// Capability disclosure record for a loaded plugin.
/// §13.2; ADR-0080.
/// Written once at copy-in by <c>PluginLoader</c>; surfaced in
/// <c>GET /api/plugins/health</c> under <c>PluginHealth.Capabilities</c>.
/// Never stored in IAuditHandle.Payload — ADR-0080 §4.
/// </summary>
/// <param name="ConfigNamespace">
/// Configuration section key derived from plugin name (§11.4.2).
/// </param>
/// <param name="HasUserCredentialResolver">
/// True when the plugin implements IUserCredentialResolver.
/// </param>
/// <param name="HasConfigurationStore">
/// True when the plugin implements IPluginConfigurationStore.
/// </param>
/// <param name="ForbiddenTypes">
/// Type names surfaced as gate-2 refusals at load time (e.g. ["IWebSurface"] when a plugin
/// declares [RequestsCapability(typeof(IWebSurface))] — forbidden per ADR-0049 §3.1.2).
/// </param>
public sealed record PluginCapabilities(
    string              ConfigNamespace,
    bool                HasUserCredentialResolver,
    bool                HasConfigurationStore,
    System.Collections.Generic.IReadOnlyList<string> ForbiddenTypes,
    // §13.2 disclosure shape: recent-activity snapshot
    // derived from the failure tracker's process-lifetime counters. Null until
    // a plugin has been called at least once, OR until the registry surfaces
    // a tracker (DI absent). Snapshot — not live; the next /health query
    // reflects new activity.
    PluginActivitySnapshot? Activity = null,
    // Optional: this plugin's granted rate ceiling; 0 = no
    // limit (trusted). Set only when the plugin requested Capability.RateLimit
    // and the operator granted it. See IPluginRateLimiter.
    int RateLimitPerMinute = 0,
    // How many invocations the current window has used, so an
    // operator/UI can see how close a plugin is to its ceiling before a 429.
    int RateLimitWindowUsed = 0);
