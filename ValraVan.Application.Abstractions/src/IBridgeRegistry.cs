/*
 * Bridge entries scoped by tenant and user: upsert one, list a user's entries, or fetch one by
 * bridge id.
 */
namespace ValraVan.Application.Abstractions;

public interface IBridgeRegistry
{
    Task UpsertAsync(BridgeRegistryEntry entry, CancellationToken ct = default);
    Task<IReadOnlyList<BridgeRegistryEntry>> ListAsync(string tenantId, string userSub, CancellationToken ct = default);
    Task<BridgeRegistryEntry> GetAsync(string tenantId, string userSub, string bridgeId, CancellationToken ct = default);
}
