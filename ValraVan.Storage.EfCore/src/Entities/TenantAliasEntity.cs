/*
 * Maps an alias string to a tenant id, stamped with a UTC creation time.
 */
namespace ValraVan.Storage.EfCore.Entities;

public class TenantAliasEntity
{
    public string Alias { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
