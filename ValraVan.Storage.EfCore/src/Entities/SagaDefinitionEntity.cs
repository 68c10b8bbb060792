namespace ValraVan.Storage.EfCore.Entities;

/// <summary>
/// One immutable version of a workflow (saga) definition; keyed by (tenant, saga, version).
/// </summary>
public class SagaDefinitionEntity
{
    public string TenantId { get; set; } = string.Empty;
    public string SagaId { get; set; } = string.Empty;
    public int Version { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }

    /// <summary>The raw definition JSON.</summary>
    public string Json { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAtUtc { get; set; }
}
