namespace ValraVan.Application.Abstractions.Models;

/// <summary>
/// Response from a leader election operation.
/// </summary>
/// <param name="FocusKey">The focus key elections ran for.</param>
/// <param name="ElectionTriggered">Whether an election was triggered.</param>
/// <param name="TempLeaderId">The temp leader's ID, if any.</param>
/// <param name="LeaderTier">The tier of the leader, if any.</param>
/// <param name="Reason">Outcome of the election.</param>
/// <param name="DurationMs">Operation execution duration in milliseconds.</param>
public record FocusElectResponse(
    string FocusKey,
    bool ElectionTriggered,
    string? TempLeaderId,
    string? LeaderTier,
    string Reason,
    long DurationMs);
