namespace ValraVan.AI.Reranking;

/// <summary>
/// Service interface for reranking text candidates by relevance to a query.
/// </summary>
public interface IRerankerService
{
    /// <summary>
    /// Reranks a list of candidate texts by relevance to a query.
    /// Returns candidates sorted by relevance score (highest first).
    /// </summary>
    /// <param name="query">Query text for relevance comparison</param>
    /// <param name="candidates">Texts to rank by relevance</param>
    /// <param name="topN">Optional limit on number of results returned</param>
    /// <param name="cancellationToken">Cancellation token for async operations</param>
    /// <returns>Ranked candidates with scores and original indices</returns>
    Task<IReadOnlyList<RerankedItem>> RerankAsync(
        string query,
        IReadOnlyList<string> candidates,
        int? topN = null,
        CancellationToken cancellationToken = default);
}
