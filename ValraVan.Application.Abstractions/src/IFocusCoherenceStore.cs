/*
 * Stores each focus's JSON by focus key beside a separate focus index; writing the JSON and adding
 * index membership are distinct calls, so a caller wanting both makes both.
 */
namespace ValraVan.Application.Abstractions;

public interface IFocusCoherenceStore
{
    Task<string> GetFocusJsonAsync(string focusKey, CancellationToken ct = default);
    Task SetFocusJsonAsync(string focusKey, string json, CancellationToken ct = default);
    Task AddToFocusIndexAsync(string focusKey, CancellationToken ct = default);
    Task RemoveFromFocusIndexAsync(string focusKey, CancellationToken ct = default);
    Task<IReadOnlyList<string>> GetAllFocusKeysAsync(CancellationToken ct = default);
    Task<IReadOnlyList<string>> GetAllOwnedFocusKeysAsync(CancellationToken ct = default);
    /// <summary>
    /// Batch read for many focus keys in one call, returned as a read-only dictionary.
    /// </summary>
    Task<IReadOnlyDictionary<string, string>> GetMultipleFocusJsonAsync(IReadOnlyList<string> focusKeys, CancellationToken ct = default);
    Task<string> GetStashJsonAsync(string focusKey, CancellationToken ct = default);
}
