namespace ValraVan.Application.Heartbeat;

/// <summary>
/// Boot-time snapshot of whether the Mind triage stage will actually run a classifier
/// (<c>os-valravan.1546.1</c> 1.A4 – dark by default). Two states only: on or off —
/// matching the <c>AgentTriageClassifier</c> fail-open contract, which never
/// distinguishes a degraded classifier from an absent one. Taken once at boot from the same
/// <see cref="HeartbeatTriageOptions"/> instance the classifier binds, so the surfaces that
/// report it can never drift from the classifier's actual behaviour. Registered as an
/// independent singleton so the heartbeat's <c>TriageWired</c> field can be populated without
/// the <c>Application</c> project taking a dependency on the <c>Mind</c> project.
/// </summary>
public sealed record TriageClassifierAvailability(bool Configured)
{
    /// <summary>
    /// Derives availability from the same options + provider-registration signal
    /// the <c>AgentTriageClassifier</c> uses to decide
    /// whether it can run, so the boot snapshot and the runtime classifier can never disagree.
    /// </summary>
    public static TriageClassifierAvailability From(HeartbeatTriageOptions options,
        bool agentProviderRegistered) =>
        new(Configured: (string.Equals(options.Driver, "agent",
                StringComparison.OrdinalIgnoreCase) && agentProviderRegistered)
            || !string.IsNullOrWhiteSpace(options.Endpoint));
}
