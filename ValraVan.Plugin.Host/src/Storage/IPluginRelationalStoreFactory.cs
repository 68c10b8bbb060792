using ValraVan.Storage.Abstractions;

namespace ValraVan.Plugin.Host.Storage;

/// <summary>
/// Host-internal factory for the second-tier relational plugin store,
/// scoped to one plugin and one tenant.
/// </summary>
public interface IPluginRelationalStoreFactory
{
    /// <summary>Resolve the relational store scoped to this tenant's plugin tables.</summary>
    IPluginRelationalStore Create(string pluginKey, string tenantId);
}
