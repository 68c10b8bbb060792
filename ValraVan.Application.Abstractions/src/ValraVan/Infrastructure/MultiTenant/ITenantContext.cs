/*
 * Holds the current tenant, which may be null, and provides a setter for it.
 */
using ValraVan.Domain.Entities;

namespace ValraVan.Infrastructure.MultiTenant;

public interface ITenantContext
{
    Tenant? Current { get; }

    void SetCurrent(Tenant tenant);
}
