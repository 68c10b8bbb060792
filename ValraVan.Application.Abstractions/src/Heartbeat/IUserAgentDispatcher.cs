namespace ValraVan.Application.Abstractions.Heartbeat;

/// <summary>
/// Routes a user-scoped event/message to the user's current agent. First
/// the direct PIN path (composed project-note check); if no agent is
/// PINned, falls back to the pure brain story-mapping arbiter, then the
/// intent + scope rules (design map, settled /design decision). The PIN
/// is BYPASSED (no digest/note, arbiter runs unfiltered) when the
/// effective scope is "Global" — shared/public/squad channels are exempt
/// from personal PINs on BOTH surfacing (`me`/`inbox`) and steering.
/// </summary>
public interface IUserAgentDispatcher
{
    /// <summary>
    /// A PINned agent is tried first, then the arbiter, then the intent and scope rules; under
    /// Global scope the PIN is skipped.
    /// </summary>
    Task<UserDispatchResult> DispatchAsync(UserDispatchRequest req, CancellationToken ct = default);
}
