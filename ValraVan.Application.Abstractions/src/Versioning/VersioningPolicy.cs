/*
 * Two policy contracts. The loader returns a config for a tenant, optionally for one work unit,
 * and its result is non-nullable. The store keeps configs per work unit: its get may return null,
 * and it also offers upsert, delete and a tenant-wide list of work unit id and config pairs.
 */
using ValraVan.Domain.Aggregates;
using ValraVan.SharedKernel;
using ValraVan.Application.Abstractions.Inbox;

namespace ValraVan.Application.Abstractions.Versioning;

public interface IVersioningPolicyConfigLoader
{
    Task<VersioningPolicyConfig> GetAsync(string tenantId, string? workUnitId = null, CancellationToken ct = default);
}

public interface IVersioningPolicyStore
{
    Task<VersioningPolicyConfig?> GetAsync(string tenantId, string workUnitId, CancellationToken ct = default);
    Task UpsertAsync(string tenantId, string workUnitId, VersioningPolicyConfig config, CancellationToken ct = default);
    Task DeleteAsync(string tenantId, string workUnitId, CancellationToken ct = default);
    Task<IReadOnlyList<(string WorkUnitId, VersioningPolicyConfig Config)>> ListAsync(string tenantId, CancellationToken ct = default);
}
