/*
 * Per-focus votes held as strings keyed by agent id: reset, cast, and read them all.
 */
namespace ValraVan.Application.Abstractions;

public interface IFocusQuorumStore
{
    Task ResetAsync(string focusKey, CancellationToken ct = default);
    Task CastVoteAsync(string focusKey, string agentId, string vote, CancellationToken ct = default);
    Task<Dictionary<string, string>> GetAllVotesAsync(string focusKey, CancellationToken ct = default);
}
