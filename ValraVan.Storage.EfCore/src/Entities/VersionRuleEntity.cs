namespace ValraVan.Storage.EfCore.Entities;

/// <summary>
/// An operator rule mapping content of a source and type to a version bump; one per
/// (tenant, source, content type).
/// </summary>
public class VersionRuleEntity
{
    public Guid Id { get; set; }
    public string TenantId { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;

    /// <summary>Bump level name (major, minor, patch, none).</summary>
    public string BumpLevel { get; set; } = string.Empty;
    public string? StageTransition { get; set; }
    public bool LineSpawn { get; set; }
    public bool Enabled { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
