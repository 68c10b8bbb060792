using Dispatch;

namespace ValraVan.Inbox.Contracts;

/// <summary>
/// Raised once an inbox item is stored, so live views, the heartbeat and inbox consumers hear
/// of it.
/// </summary>
[Event]
public record InboxItemEmitted
{
    public Guid ItemId { get; init; }
    public string TenantId { get; init; } = string.Empty;

    /// <summary>Addressee; sentinel ids address the tenant or the unrouted pool.</summary>
    public string UserId { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    public string ContentType { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string? Summary { get; init; }
    public string Priority { get; init; } = string.Empty;
    public string? CorrelationId { get; init; }
    public string? SuggestedAction { get; init; }
    public string? SuggestedOperation { get; init; }

    /// <summary>Triage tier ("silent", "note", "escalate", ...); null when untriaged.</summary>
    public string? Tier { get; init; }
    public string? AggregateKey { get; init; }

    /// <summary>Set for a child item attached under a parent.</summary>
    public Guid? ParentItemId { get; init; }
    public DateTime EmittedAtUtc { get; init; } = DateTime.UtcNow;
}
