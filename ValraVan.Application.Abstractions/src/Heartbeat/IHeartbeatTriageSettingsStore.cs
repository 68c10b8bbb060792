/*
 * Holds a single heartbeat triage settings document as a JSON string, which can be read, saved
 * with an updater, or deleted.
 */
namespace ValraVan.Application.Abstractions.Heartbeat;

public interface IHeartbeatTriageSettingsStore
{
    Task<string> GetAsync(CancellationToken ct = default);
    Task SaveAsync(string settingsJson, string updatedBy, CancellationToken ct = default);
    Task DeleteAsync(CancellationToken ct = default);
}
