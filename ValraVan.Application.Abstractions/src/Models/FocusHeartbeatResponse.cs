namespace ValraVan.Application.Abstractions.Models;

/// <summary>
/// Response for heartbeat update.
/// </summary>
/// <param name="FocusKey">The focus key.</param>
/// <param name="Status">The heartbeat status.</param>
/// <param name="DurationMs">Operation duration in milliseconds.</param>
public record FocusHeartbeatResponse(
    string FocusKey,
    string Status,
    long DurationMs);
