namespace ValraVan.Storage.EfCore.Entities;

/// <summary>
/// A named sidecar context attachment of a persistent focus; keyed by (tenant, focus, name).
/// </summary>
public class FocusAttachmentEntity
{
    public string TenantId { get; set; } = string.Empty;
    public string FocusKey { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
}
