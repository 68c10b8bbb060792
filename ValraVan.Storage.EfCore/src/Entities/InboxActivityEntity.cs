namespace ValraVan.Storage.EfCore.Entities;

/// <summary>
/// One entry of an inbox aggregate's activity timeline (<c>inbox_activity</c>): who did what, when,
/// and at which lifecycle sequence.
/// </summary>
public class InboxActivityEntity
{
    public Guid Id { get; set; }
    public string TenantId { get; set; } = string.Empty;
    public Guid AggregateId { get; set; }
    public string AggregateKey { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;

    /// <summary>Action name, e.g. <c>acked</c>, <c>resolved</c>, <c>escalated</c>.</summary>
    public string Action { get; set; } = string.Empty;
    public string Actor { get; set; } = string.Empty;
    public string? ActorUserId { get; set; }
    public DateTime At { get; set; }
    public long LifecycleSequence { get; set; }

    /// <summary>Action details as a JSON object.</summary>
    public string DetailsJson { get; set; } = "{}";
}
