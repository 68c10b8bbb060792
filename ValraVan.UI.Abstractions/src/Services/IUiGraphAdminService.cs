/*
 * Admin maintenance calls: mark everything for soft-link recompute and get back a count, or run
 * re-embedding sweeps over all items or only the unembedded ones.
 */
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Application.Abstractions;

namespace ValraVan.UI.Abstractions.Services;

/// <summary>Administrative graph maintenance: soft-link recompute and embedding sweeps.</summary>
public interface IUiGraphAdminService
{
    Task<int> MarkAllForSoftLinkRecomputeAsync(CancellationToken ct = default);

    /// <summary>
    /// maxTotal defaults to zero and startPage to one; only the full sweep takes a start page.
    /// </summary>
    Task<EmbeddingSweepResult> ReEmbedAllAsync(int batchSize = 50, int maxTotal = 0, int startPage = 1,
        CancellationToken ct = default);

    Task<EmbeddingSweepResult> ReEmbedUnembeddedAsync(int batchSize = 50, int maxTotal = 0,
        CancellationToken ct = default);
}
