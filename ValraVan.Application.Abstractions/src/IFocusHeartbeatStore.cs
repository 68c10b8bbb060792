/*
 * Heartbeats are written per focus key by an agent along with their interval; staleness is checked
 * in missed intervals, 3 by default.
 */
using ValraVan.Application.Abstractions.Models;

namespace ValraVan.Application.Abstractions;

public interface IFocusHeartbeatStore
{
    Task WriteHeartbeatAsync(string focusKey, string agentId, TimeSpan interval, CancellationToken ct = default);
    Task<FocusHeartbeatData> GetHeartbeatAsync(string focusKey, CancellationToken ct = default);
    Task<bool> IsHeartbeatStaleAsync(string focusKey, int missedIntervals = 3, CancellationToken ct = default);
    Task DeleteHeartbeatAsync(string focusKey, CancellationToken ct = default);
}
