using Dispatch;

namespace ValraVan.Application.Heartbeat.Models;

/// <summary>
/// Envelope for anything that happens inside the system that Heartbeat should be
/// aware of.
/// </summary>
[Event]
public sealed record SystemEvent
{
    /// <summary>Unique identifier for this event.</summary>
    public required string Id { get; init; }

    /// <summary>Which component raised the event (e.g., "ValraVan.Agents", "ValraVan.Kernel").</summary>
    public required string Source { get; init; }

    /// <summary>
    /// Dot-notation type for routing (e.g., "agent.idle", "atom.created", "llm.error",
    /// "chat.user.message").
    /// </summary>
    public required string EventType { get; init; }

    public required DateTimeOffset Timestamp { get; init; }

    /// <summary>Human-readable one-liner.</summary>
    public string? Summary { get; init; }

    /// <summary>Human-readable name of the entity involved, when there is one.</summary>
    public string? EntityTitle { get; init; }

    /// <summary>Machine-friendly key of the entity involved, when there is one.</summary>
    public string? EntityKey { get; init; }

    /// <summary>Optional: what problem / error this represents.</summary>
    public string? EventProblem { get; init; }

    /// <summary>Optional: what suggested solution came with this event, if any.</summary>
    public string? EventSolution { get; init; }

    /// <summary>Optional: actual outcome after resolution (if known).</summary>
    public string? EventOutcome { get; init; }

    /// <summary>
    /// Optional: payload excerpt for deep debugging (e.g. request/response sample).
    /// </summary>
    public string? RawPayload { get; init; }

    /// <summary>Free-form metadata.</summary>
    public Dictionary<string, string>? Metadata { get; init; }

    /// <summary>
    /// Optional list of media/references attached to the event (e.g. screenshot of
    /// a UI error, curl output, before/after PNG).
    /// </summary>
    public List<EventAttachment>? Attachments { get; init; }

    /// <summary>Hint about how quickly someone should look at this.</summary>
    public EventPriorityHint PriorityHint { get; init; } = EventPriorityHint.Normal;
}

/// <summary>
/// A single media or reference attached to an event, referenced by URL.
/// </summary>
public sealed record EventAttachment
{
    /// <summary>"image", "link", "log", "har" — the purpose of the attachment.</summary>
    public required string Kind { get; init; }

    public required string Url { get; init; }

    public string? Mime { get; init; }

    /// <summary>Optional caption displayed next to the attachment.</summary>
    public string? Caption { get; init; }
}

/// <summary>
/// Point-in-time aggregated picture of the whole system.
/// </summary>
public sealed record SystemStateSnapshot
{
    public DateTimeOffset CapturedAt { get; init; }

    public SystemHealthStatus OverallHealth { get; init; }

    /// <summary>Per-service health blocks.</summary>
    public IReadOnlyList<ServiceStatus> Services { get; init; } = [];

    /// <summary>
    /// The defaults let a snapshot built without fleet or focus data still render.
    /// </summary>
    public AgentFleetSummary Fleet { get; init; } = new();

    public ActiveFocusSummary ActiveFocuses { get; init; } = new();

    /// <summary>
    /// Short textual rendering. Good for logging and for cheap frames when tokens are tight.
    /// </summary>
    public string ToContextString()
    {
        // 512 is only the starting capacity. The builder grows for longer snapshots.
        var parts = new System.Text.StringBuilder(capacity: 512);
        // Overall health uses the enum's own name, unlike the per-service labels below.
        parts.Append("System: ").Append(OverallHealth);

        // With no services the whole Services block, including its label, is omitted.
        if (Services.Count > 0)
        {
            parts.Append(" | Services: ");
            for (var i = 0; i < Services.Count; i++)
            {
                if (i > 0) parts.Append(", ");
                var s = Services[i];
                parts.Append(s.Name).Append('=');
                // Values outside these three render as "?", and Unhealthy reads "Down". A full
                // line looks like "System: Healthy | Services: api=OK, db=Down(timeout) | Fleet:
                // 3/4 online, 1 busy".
                parts.Append(s.Status switch
                {
                    SystemHealthStatus.Healthy  => "OK",
                    SystemHealthStatus.Degraded => "Degraded",
                    SystemHealthStatus.Unhealthy     => "Down",
                    _                            => "?"
                });
                // Only a null Detail is skipped. An empty string still renders "()".
                if (s.Detail is not null)
                    parts.Append('(').Append(s.Detail).Append(')');
            }
        }

        // The fleet block is always written, even for an empty fleet ("Fleet: 0/0 online"), so
        // every summary has a fleet count.
        parts
            .Append(" | Fleet: ")
            .Append(Fleet.OnlineAgents)
            .Append('/')
            .Append(Fleet.TotalAgents)
            .Append(" online");

        if (Fleet.BusyAgents > 0)
            parts.Append(", ").Append(Fleet.BusyAgents).Append(" busy");

        // Keys are only listed when ActiveCount is above zero, so keys present alongside a zero
        // count never appear.
        if (ActiveFocuses.ActiveCount > 0)
        {
            parts.Append(" | Focuses: ").Append(ActiveFocuses.ActiveCount).Append(" active");
            if (ActiveFocuses.ExploringCount > 0)
                parts.Append(", ").Append(ActiveFocuses.ExploringCount).Append(" exploring");

            if (ActiveFocuses.ActiveFocusKeys.Count > 0)
            {
                parts.Append(" (");
                // At most five focus keys are listed and the rest are counted, so 8 keys render as
                // the first five followed by ", +3 more".
                var count = Math.Min(ActiveFocuses.ActiveFocusKeys.Count, 5);
                for (var i = 0; i < count; i++)
                {
                    if (i > 0) parts.Append(", ");
                    parts.Append(ActiveFocuses.ActiveFocusKeys[i]);
                }
                if (ActiveFocuses.ActiveFocusKeys.Count > count)
                    parts.Append(", +").Append(ActiveFocuses.ActiveFocusKeys.Count - count).Append(" more");
                parts.Append(')');
            }
        }

        return parts.ToString();
    }
}

public sealed record ServiceStatus(string Name, SystemHealthStatus Status, string? Detail = null);

public sealed record AgentFleetSummary
{
    public int TotalAgents { get; init; }
    public int OnlineAgents { get; init; }
    public int BusyAgents { get; init; }
}
