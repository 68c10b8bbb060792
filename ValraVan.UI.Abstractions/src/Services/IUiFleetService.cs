/*
 * Reads a fleet snapshot, optionally filtered to one user, and gets, sets or clears the current
 * user's heartbeat pin.
 */
using System.Threading;
using System.Threading.Tasks;
using ValraVan.UI.Abstractions.Models;

namespace ValraVan.UI.Abstractions.Services;

/// <summary>Fleet snapshot and the user's heartbeat agent pin.</summary>
public interface IUiFleetService
{
    Task<UiFleet> GetSnapshotAsync(string? userIdFilter = null, CancellationToken ct = default);
    Task<UiHeartbeatPin> GetPinAsync(CancellationToken ct = default);
    /// <summary>
    /// None of the pin calls takes a user id; only GetSnapshotAsync takes one, and there only as an
    /// optional filter.
    /// </summary>
    Task<UiHeartbeatPinResult> SetPinAsync(string agentId, CancellationToken ct = default);
    Task ClearPinAsync(CancellationToken ct = default);
}
