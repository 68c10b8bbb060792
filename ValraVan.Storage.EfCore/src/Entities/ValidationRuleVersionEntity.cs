using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace ValraVan.Storage.EfCore.Entities;

/// <summary>
/// EF Core entity for validation/bump rule versions (LL-8 / Problem 5).
/// Immutable version chain: PK (tenant_id, rule_code, version).
/// V1.18.4: hard delete→retire — rows are never physically removed; retire sets retired=true.
/// </summary>
[Table("validation_rule_versions")]
[PrimaryKey(nameof(TenantId), nameof(RuleCode), nameof(Version))]
public sealed class ValidationRuleVersionEntity
{
    [Required, MaxLength(64), Column("tenant_id")]
    public string TenantId { get; set; } = string.Empty;

    [Required, MaxLength(128), Column("rule_code")]
    public string RuleCode { get; set; } = string.Empty;

    /// <summary>
    /// Not part of the key, so a new version of a rule can name a different plugin.
    /// </summary>
    [Required, MaxLength(64), Column("plugin_key")]
    public string PluginKey { get; set; } = string.Empty;

    [Column("version")]
    public int Version { get; set; }

    [Required, Column("rule_json", TypeName = "jsonb")]
    public string RuleJson { get; set; } = string.Empty;

    /// <summary>
    /// Retiring only sets this flag, so readers have to filter on it to skip retired rules.
    /// </summary>
    [Column("retired")]
    public bool Retired { get; set; }

    /// <summary>
    /// Each version row is immutable, which is why there is no updated_at column.
    /// </summary>
    [Column("created_at")]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
