/*
 * Maps one per-tenant inbox rule to the inbox_rules table, with attributes giving column names,
 * required fields and length caps. List settings (sources, content types, approver targets) and
 * the view filter are held as raw JSON text in jsonb columns, so callers must serialize and parse
 * them; the three lists default to an empty JSON array.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ValraVan.Storage.EfCore.Entities;

/// <summary>
/// EF Core entity for inbox_rules. Named Entity to avoid clash with IInblockHub InboxRule.
/// </summary>
[Table("inbox_rules")]
public sealed class InboxRuleEntity
{
    [Key, Column("id")]
    public Guid Id { get; set; } = Guid.NewGuid();

    [Required, MaxLength(64), Column("tenant_id")]
    public string TenantId { get; set; } = string.Empty;

    [Required, MaxLength(200), Column("name")]
    public string Name { get; set; } = string.Empty;

    [Column("sources", TypeName = "jsonb")]
    public string SourcesJson { get; set; } = "[]";

    [Column("content_types", TypeName = "jsonb")]
    public string ContentTypesJson { get; set; } = "[]";

    /// <summary>
    /// Required but given no length cap, unlike the correlation template below, which is capped at
    /// 400 characters.
    /// </summary>
    [Required, Column("title_pattern")]
    public string TitlePattern { get; set; } = string.Empty;

    [Required, MaxLength(400), Column("correlation_template")]
    public string CorrelationTemplate { get; set; } = string.Empty;

    [Required, MaxLength(32), Column("rule_type")]
    public string RuleType { get; set; } = "Correlation";

    [Column("approver_targets", TypeName = "jsonb")]
    public string ApproverTargetsJson { get; set; } = "[]";

    [Column("priority")]
    public int Priority { get; set; } = 100;

    [Column("enabled")]
    public bool Enabled { get; set; } = true;

    [MaxLength(200), Column("category")]
    public string? Category { get; set; }

    [Column("view_filter", TypeName = "jsonb")]
    public string? ViewFilterJson { get; set; }

    /// <summary>
    /// Set from the UTC clock when the object is constructed; UpdatedAt stays null until a caller
    /// sets it.
    /// </summary>
    [Column("created_at")]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    [Column("updated_at")]
    public DateTime? UpdatedAt { get; set; }
}
