namespace ValraVan.Plugin.Abstractions.Manifest;

/// <summary>
/// Mediates plugin access to DI services. Only services declared in the plugin manifest
/// and approved by the user are resolvable.
/// </summary>
public interface IPluginServiceBroker
{
    /// <summary>
    /// Resolves a service for the specified plugin.
    /// </summary>
    T GetService<T>(string pluginName) where T : class;

    /// <summary>
    /// Async variant for tenant-scoped access.
    /// </summary>
    Task<T> GetServiceAsync<T>(string pluginName, string tenantId, CancellationToken ct = default) where T : class;

    /// <summary>
    /// Returns true if the plugin is allowed to access the specified service type.
    /// </summary>
    bool IsAllowed(string pluginName, Type serviceType);

    /// <summary>
    /// Creates a scoped service provider for the plugin.
    /// </summary>
    IServiceProvider CreatePluginScope(string pluginName);
}
