namespace ValraVan.Entities.Abstractions
{
    /// <summary>
    /// Who acts on an entity: the tenant and user a change is made for, and their e-mail when known.
    /// </summary>
    public sealed record EntityActor(string? TenantId, string? UserId, string? Email = null);
}
