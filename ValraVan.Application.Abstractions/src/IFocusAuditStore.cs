/*
 * Appends audit entries under a focus key, reads back entries with a count defaulting to 50, and
 * reports the entry total as a long.
 */
using ValraVan.Application.Abstractions.Models;

namespace ValraVan.Application.Abstractions;

public interface IFocusAuditStore
{
    Task AppendAsync(string focusKey, FocusAuditEntry entry, CancellationToken ct = default);
    Task<IReadOnlyList<FocusAuditEntry>> GetEntriesAsync(string focusKey, int count = 50, CancellationToken ct = default);
    Task<long> GetEntryCountAsync(string focusKey, CancellationToken ct = default);
}
