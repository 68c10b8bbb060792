using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ValraVan.Storage.EfCore.Entities;

/// <summary>
/// Per-tenant runtime override for an inbox event-type behavior. The effective behavior
/// is <see cref="Behavior"/>; when absent the tenant falls back to the master default
/// (<c>IInboxEventTypeBehaviorRegistry</c>). Named <c>*Entity</c> to avoid a clash with the
/// runtime DTO — following ValraVan convention (e.g. <c>InboxItemEntity</c>).
/// </summary>
[Table("inbox_event_type_overrides")]
public sealed class EventTypeOverrideEntity
{
    /// <summary>
    /// Generated client-side at construction, so a new row already has its key before SaveChanges
    /// and no database default is needed.
    /// </summary>
    [Key, Column("id")]
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Capped at 64 characters, matching the tenant_id columns on the other tenant-scoped tables.
    /// </summary>
    [Required, MaxLength(64), Column("tenant_id")]
    public string TenantId { get; set; } = string.Empty;

    [Required, MaxLength(200), Column("content_type")]
    public string ContentType { get; set; } = string.Empty;

    /// <summary><c>Ignore</c> / <c>OperatorVisible</c> / <c>Workflow</c>.</summary>
    [Required, MaxLength(32), Column("behavior")]
    public string Behavior { get; set; } = "Ignore";

    /// <summary>
    /// Set in local memory at construction, so it records when the object was created, not when the
    /// row was inserted.
    /// </summary>
    [Column("created_at")]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Null until the first change after creation.
    /// </summary>
    [Column("updated_at")]
    public DateTime? UpdatedAt { get; set; }
}
