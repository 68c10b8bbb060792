using ValraVan.Application.Heartbeat.Models;

namespace ValraVan.Application.Heartbeat;

/// <summary>
/// Live tuning of heartbeat triage — the one adaptive control surface, persisted as a
/// JSON system-config document so it is operator-settable from the dashboard
/// ("everything must be operator controlled").
/// Changes apply on the next evaluation; no restart, no code deploy.
/// </summary>
public interface IHeartbeatTriageRuntime
{
    /// <summary>Effective config: stored settings overlaid on startup defaults.</summary>
    Task<EffectiveTriage> GetAsync(CancellationToken ct = default);

    /// <summary>Persists the overrides (defaults re-point immediately) and records
    /// the changing operator in the metadata.</summary>
    Task SaveAsync(HeartbeatTriageOptions settings, string updatedBy, CancellationToken ct = default);

    /// <summary>Deletes the stored override, reverting effective config to defaults.</summary>
    Task ResetAsync(CancellationToken ct = default);

    /// <summary>True when an operator override document exists (IsCustom in status).</summary>
    Task<bool> HasStoredSettingsAsync(CancellationToken ct = default);
}
