namespace ValraVan.Application.Heartbeat;

/// <summary>
/// Validated triage configuration plus the "is a classifier wired" flag
/// the admission handler needs without reaching for the DI container at
/// call time.
/// </summary>
/// <param name="Options">
/// Operator-tunable, per-frame-bounded triage options.
/// </param>
/// <param name="ClassifierConfigured">
/// <c>true</c> when an <see cref="IHeartbeatClassifier"/> implementation is
/// registered in the container. <c>false</c> is the binary-only mode: the
/// daemon is gating on the pass-2 binary flag from the model itself, and
/// classifier-specific events (<see cref="HeartbeatEventTopics.TriageOverride"/>)
/// must not be emitted.
/// </param>
public sealed record EffectiveTriage(
    HeartbeatTriageOptions Options,
    bool ClassifierConfigured);
