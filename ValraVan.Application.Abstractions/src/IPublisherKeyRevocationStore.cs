/*
 * Per-tenant revocation of publisher key ids: check one, set or clear one, or read the revoked
 * set.
 */
namespace ValraVan.Application.Abstractions;

public interface IPublisherKeyRevocationStore
{
    Task<bool> IsRevokedAsync(string tenantId, string keyId, CancellationToken ct = default);
    Task SetRevokedAsync(string tenantId, string keyId, bool revoked, CancellationToken ct = default);
    Task<IReadOnlySet<string>> GetRevokedAsync(string tenantId, CancellationToken ct = default);
}
