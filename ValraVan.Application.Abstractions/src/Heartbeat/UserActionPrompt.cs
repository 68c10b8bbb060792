namespace ValraVan.Application.Abstractions.Heartbeat;

/// <summary>
/// One-click in-app proposal for the per-identity human-notify recommendation pass:
/// binds an open <c>HumanAttention</c> row to the owner's configured outside-signal agent plus a
/// ready-made, context-grounded actionable prompt.
/// </summary>
public sealed record UserActionPrompt
{
    /// <summary>
    /// Required members must be set in the initializer. Summary, SuggestedAction and
    /// SuggestedOperation may stay null. DispatchFailed defaults to false, so a prompt built
    /// without setting it reads as a successful send. Tier is a plain string, and nothing here
    /// checks that it is one of the four listed values.
    /// </summary>
    public required string TenantId { get; init; }

    /// <summary>The directly-targetable IAM user id, NEVER the non-addressable storage userKey.</summary>
    public required string UserId { get; init; }

    /// <summary>The open HumanAttention row this binds.</summary>
    public required Guid InboxItemId { get; init; }

    /// <summary>The HumanAttention row's title, carried for context.</summary>
    public required string Title { get; init; }

    /// <summary>The HumanAttention row's summary, carried for context.</summary>
    public string? Summary { get; init; }

    /// <summary>
    /// The host recommendation pass's tier (<c>"respond"|"alert"|"record"|"digest"</c>), which
    /// decides whether anything is persisted.
    /// </summary>
    public required string Tier { get; init; }

    /// <summary>Ready-made, context-grounded actionable prompt the host hands to the user's configured agent.</summary>
    public string? SuggestedAction { get; init; }

    /// <summary>
    /// Self-contained rendered execution directive: the fully-resolved operation text plus its
    /// inlined/bounded file content, not a bare path/name. Optional (absent → no section is
    /// rendered and dispatch is unchanged).
    /// </summary>
    public string? SuggestedOperation { get; init; }

    /// <summary>
    /// True when the router's placement dispatch failed. False (default) on a successful send.
    /// </summary>
    public bool DispatchFailed { get; init; }
}
