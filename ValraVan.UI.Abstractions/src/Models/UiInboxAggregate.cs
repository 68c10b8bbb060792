namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// Inbox aggregate projection.
/// </summary>
public sealed record UiInboxAggregate
{
    /// <summary>
    /// Unique identifier for the aggregate.
    /// </summary>
    public string AggregateKey { get; init; } = string.Empty;

    /// <summary>
    /// Status of the aggregate.
    /// </summary>
    public UiLocalStatus Status { get; init; }

    /// <summary>
    /// Escalation level for the aggregate.
    /// </summary>
    public int EscalationLevel { get; init; }

    /// <summary>
    /// Whether the aggregate requires approval.
    /// </summary>
    public bool RequiresApproval { get; init; }

    /// <summary>
    /// Whether the viewer can approve the aggregate.
    /// </summary>
    public bool ViewerCanApprove { get; init; } = true;
}
