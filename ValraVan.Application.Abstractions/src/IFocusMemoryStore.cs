/*
 * Memory entries per focus key: append, read all or a recent slice of 50 by default, remove one by
 * memory id, and count them as an int.
 */
using ValraVan.Application.Abstractions.Models;

namespace ValraVan.Application.Abstractions;

public interface IFocusMemoryStore
{
    Task AppendAsync(string focusKey, FocusMemoryEntry entry, CancellationToken ct = default);
    Task<IReadOnlyList<FocusMemoryEntry>> GetAllAsync(string focusKey, CancellationToken ct = default);
    Task<IReadOnlyList<FocusMemoryEntry>> GetRecentAsync(string focusKey, int count = 50, CancellationToken ct = default);
    Task RemoveAsync(string focusKey, string memoryId, CancellationToken ct = default);
    Task<int> GetCountAsync(string focusKey, CancellationToken ct = default);
}
