namespace ValraVan.Storage.EfCore.Entities;

/// <summary>
/// An operator-authored version policy, stored as opaque JSON; a null <see cref="WorkUnitId"/>
/// is the tenant-wide policy.
/// </summary>
public class VersionPolicyEntity
{
    public Guid Id { get; set; }
    public string TenantId { get; set; } = string.Empty;
    public string? WorkUnitId { get; set; }
    public string PolicyJson { get; set; } = "{}";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
