/*
 * Revokes one named plugin at the bridge edge for a tenant.
 */
namespace ValraVan.Application.Abstractions;

public interface IBridgeEdgePluginRevoker
{
    Task RevokePluginAsync(string tenantId, string plugin, CancellationToken ct = default);
}
