/*
 * Declares loading and saving Focus aggregates by string key; LoadAsync may return null.
 */
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Domain.Aggregates;

namespace ValraVan.Domain.Repositories;

public interface IFocusRepository
{
    Task<Focus?> LoadAsync(string focusKey, CancellationToken ct = default);
    Task SaveAsync(Focus focus, CancellationToken ct = default);
}
