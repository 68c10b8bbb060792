/*
 * Maps one row of the inbox_lifecycle_status table, which stores a status id for one tenant,
 * adapter key and entity id; each string is required and capped at its stated length, with the
 * tenant id at 64 characters.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ValraVan.Storage.EfCore.Entities;

/// <summary>Consumer vocabulary mirror — PK (tenant_id, adapter_key, entity_id).</summary>
[Table("inbox_lifecycle_status")]
public sealed class InboxLifecycleStatusEntity
{
    [Required, MaxLength(64), Column("tenant_id")]
    public string TenantId { get; set; } = string.Empty;

    [Required, MaxLength(128), Column("adapter_key")]
    public string AdapterKey { get; set; } = string.Empty;

    [Required, MaxLength(256), Column("entity_id")]
    public string EntityId { get; set; } = string.Empty;

    [Required, MaxLength(128), Column("status_id")]
    public string StatusId { get; set; } = string.Empty;
}
