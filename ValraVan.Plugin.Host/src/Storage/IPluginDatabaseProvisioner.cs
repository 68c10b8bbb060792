using System.Threading;
using System.Threading.Tasks;

namespace ValraVan.Plugin.Host.Storage;

/// <summary>
/// Host-internal, second-tier plugin API. Provisions the dynamic
/// relational tables a plugin declares, per tenant; the plugin only ever
/// sees the runtime IPluginRelationalStore adapter. Intentionally NOT part
/// of ValraVan.Plugin.Abstractions.
/// </summary>
public interface IPluginDatabaseProvisioner
{
    /// <summary>
    /// Provision the plugin's tables for the given tenant.
    /// </summary>
    Task EnsureProvisionedAsync(string pluginKey, string tenantId, CancellationToken ct);
}
