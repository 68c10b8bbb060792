/*
 * Holds the current tenant in a static AsyncLocal, so all instances share it and each asynchronous
 * flow sees its own value.
 */
using ValraVan.Domain.Entities;

namespace ValraVan.Infrastructure.MultiTenant;

/// <summary>
/// Working-context accessor based on AsyncLocal&lt;T&gt;.
/// </summary>
public class TenantContextAccessor : ITenantContext
{
    private static readonly AsyncLocal<Tenant?> _currentTenant = new();

    public Tenant? Current => _currentTenant.Value;

    public void SetCurrent(Tenant tenant)
    {
        _currentTenant.Value = tenant;
    }
}
