using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace ValraVan.Storage.EfCore.Entities;

/// <summary>
/// EF Core entity for lifecycle scheme versions (LL-8 / Problem 5).
/// Immutable version chain: PK (tenant_id, scheme_id, version), version strictly monotonic.
/// </summary>
[Table("lifecycle_scheme_versions")]
[PrimaryKey(nameof(TenantId), nameof(SchemeId), nameof(Version))]
public sealed class LifecycleSchemeVersionEntity
{
    [Required, MaxLength(64), Column("tenant_id")]
    public string TenantId { get; set; } = string.Empty;

    [Required, MaxLength(128), Column("scheme_id")]
    public string SchemeId { get; set; } = string.Empty;

    /// <summary>
    /// Part of the composite key, so saving the same version number twice for a scheme conflicts
    /// rather than overwriting.
    /// </summary>
    [Column("version")]
    public int Version { get; set; }

    /// <summary>
    /// The full scheme is stored for every version, so any one version can be read without
    /// replaying earlier rows.
    /// </summary>
    [Required, Column("scheme_json", TypeName = "jsonb")]
    public string SchemeJson { get; set; } = string.Empty;

    [Column("created_at")]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
