/*
 * Adapts the UI graph admin contract to the application layer: each method forwards directly to
 * the experience graph service or the embedding service, adding no state, checks or logic of its
 * own.
 */
using ValraVan.Application.Abstractions;
using ValraVan.Application.Interfaces;
using ValraVan.Application.Services;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.Api.Services;

public sealed class ServerGraphAdminService : IUiGraphAdminService
{
    private readonly IExperienceGraphService _graphService;
    private readonly ExperienceEmbeddingService _embeddingService;

    public ServerGraphAdminService(
        IExperienceGraphService graphService,
        ExperienceEmbeddingService embeddingService)
    {
        _graphService = graphService;
        _embeddingService = embeddingService;
    }

    public Task<int> MarkAllForSoftLinkRecomputeAsync(CancellationToken ct = default)
        => _graphService.MarkAllForSoftLinkRecomputeAsync(ct);

    /// <summary>
    /// Both re-embed calls pass a null progress callback, so nothing is reported per batch and the
    /// caller sees only the returned sweep result. Batch size, total cap and start page pass
    /// through unchanged.
    /// </summary>
    public Task<EmbeddingSweepResult> ReEmbedAllAsync(int batchSize = 50, int maxTotal = 0, int startPage = 1, CancellationToken ct = default)
        => _embeddingService.ReEmbedAllAsync(batchSize, maxTotal, startPage, (Action<int, int, int>?)null, ct);

    public Task<EmbeddingSweepResult> ReEmbedUnembeddedAsync(int batchSize = 50, int maxTotal = 0, CancellationToken ct = default)
        => _embeddingService.EmbedUnembeddedAsync(batchSize, maxTotal, (Action<int, int, int>?)null, ct);
}
