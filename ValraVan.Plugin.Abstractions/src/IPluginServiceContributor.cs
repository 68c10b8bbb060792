using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ValraVan.Plugin.Abstractions;

/// <summary>
/// Interface a plugin implements to let the host register
/// DI services on its behalf.
/// </summary>
public interface IPluginServiceContributor
{
    /// <summary>
    /// The plugin key this contributor belongs to (e.g.
    /// "plugin-tickets").
    /// </summary>
    string PluginKey { get; }

    /// <summary>
    /// Register DI services for this plugin.
    /// </summary>
    void Register(IServiceCollection services, IConfiguration configuration);
}
