/*
 * Asynchronous store of approval records addressed by plugin name; the lookup returns a nullable
 * PluginApproval, so callers must handle a plugin with no record.
 */
namespace ValraVan.Plugin.Abstractions.Manifest;

/// <summary>
/// DI-injectable store for plugin approval records.
/// </summary>
public interface IPluginApprovalStore
{
    Task<PluginApproval?> GetApprovalAsync(string pluginName, CancellationToken ct = default);
    Task ApproveAsync(PluginApproval approval, CancellationToken ct = default);
    Task RevokeAsync(string pluginName, CancellationToken ct = default);
    Task<IReadOnlyList<PluginApproval>> ListAsync(CancellationToken ct = default);
}
