using Dispatch;

namespace ValraVan.Application.Abstractions;

/// <summary>
/// Published when a prompt completes (success or failure).
/// Contains the original request context so subscribers can format responses without knowing the source.
/// </summary>
[Event]
public class PromptCompleted
{
    /// <summary>Identifier of the agent that produced the completion. Defaults to empty when unset.</summary>
    public string AgentId { get; init; } = string.Empty;

    /// <summary>Caller-supplied channel key used by subscribers to filter completions addressed to their own focus.</summary>
    public string? FocusKey { get; init; }

    /// <summary>Caller-supplied reply-to channel address used by subscribers to filter completions.</summary>
    public string? ReplyTo { get; init; }

    /// <summary>Caller-supplied opaque request correlation identifier.</summary>
    public string? RequestId { get; init; }

    /// <summary>Text produced by the prompt, when available.</summary>
    public string? Text { get; init; }

    /// <summary>Completion status; convention is "completed" or "failed".</summary>
    public string Status { get; init; } = string.Empty;

    /// <summary>Optional failure message; populated when Status is "failed".</summary>
    public string? Error { get; init; }

    /// <summary>UTC timestamp the completion event was assembled. Defaults to <c>DateTime.UtcNow</c>.</summary>
    public DateTime CompletedAtUtc { get; init; } = DateTime.UtcNow;
}
