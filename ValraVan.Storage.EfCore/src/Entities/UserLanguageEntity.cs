using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ValraVan.Storage.EfCore.Entities;

/// <summary>
/// EF Core entity for per-user i18n language preference.
/// One row per (tenant, user). Upsert-on-conflict per V1.13.4 §7.
/// </summary>
[Table("user_languages")]
public sealed class UserLanguageEntity
{
    /// <summary>
    /// Surrogate key; the single row per (tenant, user) has to be enforced separately, because this
    /// key does not do it.
    /// </summary>
    [Key, Column("id")]
    public Guid Id { get; set; } = Guid.NewGuid();

    [Required, MaxLength(64), Column("tenant_id")]
    public string TenantId { get; set; } = string.Empty;

    [Required, MaxLength(64), Column("user_id")]
    public string UserId { get; set; } = string.Empty;

    /// <summary>BCP-47 language code, e.g. <c>en-US</c> or <c>cs-CZ</c>.</summary>
    [Required, MaxLength(16), Column("lang")]
    public string Lang { get; set; } = string.Empty;

    [Column("created_at")]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Stays null until an upsert overwrites an existing row.
    /// </summary>
    [Column("updated_at")]
    public DateTime? UpdatedAt { get; set; }
}
