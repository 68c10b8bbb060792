/*
 * Per-tenant plugin revocation flags: set or clear one with a bool, and read the revoked set.
 */
namespace ValraVan.Application.Abstractions;

public interface IEdgePluginRevocationStore
{
    Task SetRevokedAsync(string tenantId, string plugin, bool revoked, CancellationToken ct = default);
    Task<IReadOnlySet<string>> GetRevokedAsync(string tenantId, CancellationToken ct = default);
}
