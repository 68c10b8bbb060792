using Dispatch;

namespace ValraVan.Application.Abstractions;

/// <summary>
/// Published during prompt execution — intended for progress/status visibility downstream.
/// Enables the messaging layer to stream progress updates to users.
/// </summary>
[Event]
public class PromptProgress
{
    /// <summary>Identifier of the agent that originated the progress event. Defaults to empty when unset.</summary>
    public string AgentId { get; init; } = string.Empty;

    /// <summary>Progress event category, e.g. "tool_called". Consumers may pattern-match on this value.</summary>
    public string EventType { get; init; } = string.Empty;

    /// <summary>Caller-supplied channel key used by subscribers to filter progress events.</summary>
    public string? FocusKey { get; init; }

    /// <summary>Caller-supplied reply-to channel address used by subscribers to filter progress events.</summary>
    public string? ReplyTo { get; init; }

    /// <summary>Caller-supplied opaque request correlation identifier.</summary>
    public string? RequestId { get; init; }

    /// <summary>UTC timestamp the progress event was assembled. Defaults to <c>DateTime.UtcNow</c>.</summary>
    public DateTime OccurredAtUtc { get; init; } = DateTime.UtcNow;

    /// <summary>Name of the tool that fired the event, when applicable.</summary>
    public string? ToolName { get; init; }

    /// <summary>Tool dispatch status; convention is "success" or "error".</summary>
    public string? Status { get; init; }

    /// <summary>Tool dispatch duration in milliseconds, when applicable.</summary>
    public long? DurationMs { get; init; }
}
