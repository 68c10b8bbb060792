namespace ValraVan.Storage.EfCore.Entities;

/// <summary>
/// An incoming event that triage classified as not worth an inbox item, kept for review.
/// </summary>
public class SilentEventEntity
{
    public Guid Id { get; set; }
    public string TenantId { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string EventType { get; set; } = string.Empty;
    public string? Summary { get; set; }
    public string? Urgency { get; set; }
    public string? Category { get; set; }

    /// <summary>Why the event was kept silent.</summary>
    public string? Reason { get; set; }
    public DateTime ClassifiedAt { get; set; }
}
