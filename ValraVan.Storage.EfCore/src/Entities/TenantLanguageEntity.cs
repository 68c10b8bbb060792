using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ValraVan.Storage.EfCore.Entities;

/// <summary>
/// EF Core entity for per-tenant i18n language selection (activation model).
/// One row per (tenant, lang) pair.
/// </summary>
[Table("tenant_languages")]
public sealed class TenantLanguageEntity
{
    /// <summary>
    /// Surrogate key; this key does not prevent a duplicate (tenant, lang) pair.
    /// </summary>
    [Key, Column("id")]
    public Guid Id { get; set; } = Guid.NewGuid();

    [Required, MaxLength(64), Column("tenant_id")]
    public string TenantId { get; set; } = string.Empty;

    /// <summary>BCP-47 language code, e.g. <c>en-US</c> or <c>cs-CZ</c>.</summary>
    [Required, MaxLength(16), Column("lang")]
    public string Lang { get; set; } = string.Empty;

    [Column("created_at")]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    [Column("updated_at")]
    public DateTime? UpdatedAt { get; set; }
}
