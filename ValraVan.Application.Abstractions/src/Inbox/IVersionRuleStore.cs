/*
 * Returns a tenant's version-rule overrides as a read-only list.
 */
namespace ValraVan.Application.Abstractions.Inbox;

public interface IVersionRuleStore
{
    Task<IReadOnlyList<VersionRuleOverride>> GetForTenantAsync(string tenantId, CancellationToken ct = default);
}
