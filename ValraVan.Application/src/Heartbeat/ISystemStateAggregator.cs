using ValraVan.Application.Heartbeat.Models;

namespace ValraVan.Application.Heartbeat;

/// <summary>
/// Builds a point-in-time <see cref="SystemStateSnapshot"/> by reading folder summaries and
/// subscribing to the event ledger. Feeds the TUI Mission Control; does not persist.
/// </summary>
public interface ISystemStateAggregator
{
    /// <summary>
    /// Each call builds a fresh snapshot, and nothing is cached or written back.
    /// </summary>
    Task<SystemStateSnapshot> GetSnapshotAsync(CancellationToken ct = default);
}
