/*
 * Scores candidate texts against a query on a TEI rerank server and returns them best first. The
 * endpoint comes from the current options on each call and is used as an absolute URL, so the
 * "tei-rerank" client needs no base address; the model name only labels errors. Each hit's index
 * maps back into the caller's candidate list, and topN trims after sorting.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Options;
using ValraVan.AI.Reranking;

namespace ValraVan.Plugin.TEI;

/// <summary>
/// <see cref="IRerankerService"/> over a TEI server's <c>POST /rerank</c>: the query and the texts
/// go out, and <c>[{ index, score }]</c> comes back, highest score first.
/// </summary>
public sealed class TEIRerankerService : IRerankerService
{
    private const string HttpClientName = "tei-rerank";

    private readonly IHttpClientFactory _httpFactory;
    private readonly IOptionsMonitor<TEIRerankerOptions> _options;

    public TEIRerankerService(IHttpClientFactory httpFactory, IOptionsMonitor<TEIRerankerOptions> options)
    {
        _httpFactory = httpFactory;
        _options = options;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<RerankedItem>> RerankAsync(
        string query,
        IReadOnlyList<string> candidates,
        int? topN = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(candidates);
        // No candidates returns empty before the endpoint is checked, so empty input never reports
        // a missing endpoint.
        if (candidates.Count == 0)
            return [];

        var options = _options.CurrentValue;
        var endpoint = options.Endpoint.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(endpoint))
            throw new InvalidOperationException("The TEI rerank endpoint is not configured (Plugins:TEI:RerankEndpoint).");

        var http = _httpFactory.CreateClient(HttpClientName);
        using var response = await http.PostAsJsonAsync(
            $"{endpoint}/rerank", new { query, texts = candidates, truncate = true }, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new HttpRequestException(
                $"TEI rerank ({options.ModelName}) returned {(int)response.StatusCode}: {body}", null, response.StatusCode);
        }

        var hits = await response.Content.ReadFromJsonAsync<List<RerankHit>>(cancellationToken) ?? [];
        // Sorted here whatever order the server used. Each item carries the original index, its
        // score and the candidate text.
        IEnumerable<RerankedItem> ranked = hits
            .Select(h => new RerankedItem(h.Index, h.Score, candidates[h.Index]))
            .OrderByDescending(r => r.Score);
        // A null topN keeps every hit. For example, 10 hits with topN 3 keep the three highest,
        // and zero or a negative value keeps none.
        if (topN is { } n)
            ranked = ranked.Take(n);
        return ranked.ToList();
    }

    /// <summary>
    /// Shape of one element of the server's JSON array.
    /// </summary>
    private sealed record RerankHit(int Index, float Score);
}
