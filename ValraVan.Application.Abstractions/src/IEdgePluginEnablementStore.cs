/*
 * Per-tenant plugin enablement: check or set a single plugin, or read the tenant's whole set of
 * disabled plugin names at once.
 */
namespace ValraVan.Application.Abstractions;

public interface IEdgePluginEnablementStore
{
    Task<bool> IsEnabledAsync(string tenantId, string plugin, CancellationToken ct = default);
    Task SetEnabledAsync(string tenantId, string plugin, bool enabled, CancellationToken ct = default);
    Task<IReadOnlySet<string>> GetDisabledAsync(string tenantId, CancellationToken ct = default);
}
