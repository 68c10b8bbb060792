/*
 * Per-focus long counters keyed by finding id, changed by a delta that may be negative, read
 * together or deleted.
 */
namespace ValraVan.Application.Abstractions;

public interface IFocusVoteStore
{
    Task<long> IncrementAsync(string focusKey, string findingId, long delta, CancellationToken ct = default);
    Task<Dictionary<string, long>> GetAllAsync(string focusKey, CancellationToken ct = default);
    Task DeleteAsync(string focusKey, CancellationToken ct = default);
}
