namespace ValraVan.Domain.Entities;

/// <summary>
/// Lifecycle status of a tenant.
/// </summary>
public enum TenantStatus
{
    /// <summary>
    /// Active is 0, so an unset status reads as Active.
    /// </summary>
    Active = 0,
    Suspended = 1,
    Provisioning = 2,
    Disabled = 3,
}
