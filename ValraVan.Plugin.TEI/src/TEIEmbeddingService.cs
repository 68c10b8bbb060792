/*
 * Turns text into embedding vectors by posting a batch to a TEI server's embed route on the named
 * "tei" HTTP client. The single-text method wraps its text in a one-item list and reuses the batch
 * path, so both share one error path and one count check. Dimension and model name come from the
 * current options on each call, not from the server.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Options;
using ValraVan.AI.Embeddings;

namespace ValraVan.Plugin.TEI;

/// <summary>
/// <see cref="IEmbeddingService"/> over a TEI server's <c>POST /embed</c>, on the <c>tei</c> client
/// whose base address and timeout <c>AddTEIDriverInfrastructure</c> sets. TEI returns one
/// L2-normalised vector per input, in input order.
/// </summary>
public sealed class TEIEmbeddingService : IEmbeddingService
{
    private const string HttpClientName = "tei";

    private readonly IHttpClientFactory _httpFactory;
    private readonly IOptionsMonitor<TEIOptions> _options;

    public TEIEmbeddingService(IHttpClientFactory httpFactory, IOptionsMonitor<TEIOptions> options)
    {
        _httpFactory = httpFactory;
        _options = options;
    }

    /// <inheritdoc />
    public async Task<float[]> GenerateEmbeddingAsync(string text, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The batch path returns exactly one vector per text or throws, so index 0 exists for the
        // one-item list.
        return (await GenerateEmbeddingsAsync([text], cancellationToken))[0];
    }

    /// <inheritdoc />
    public async Task<List<float[]>> GenerateEmbeddingsAsync(List<string> texts, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(texts);
        // An empty batch returns an empty list without any HTTP call.
        if (texts.Count == 0)
            return [];

        var http = _httpFactory.CreateClient(HttpClientName);
        // The relative "embed" resolves against the client's base address. The normalize and
        // truncate flags ask the server for unit vectors and to cut over-long inputs.
        using var response = await http.PostAsJsonAsync(
            "embed", new { inputs = texts, normalize = true, truncate = true }, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // The server's error body goes into the message, and the status code is kept on the
            // exception.
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new HttpRequestException(
                $"TEI embed returned {(int)response.StatusCode}: {body}", null, response.StatusCode);
        }

        // A JSON null body becomes an empty list, which then fails the count check; for example, 3
        // texts and 0 vectors throws.
        var vectors = await response.Content.ReadFromJsonAsync<List<float[]>>(cancellationToken) ?? [];
        if (vectors.Count != texts.Count)
            throw new InvalidOperationException($"TEI embed returned {vectors.Count} vectors for {texts.Count} texts.");
        return vectors;
    }

    /// <inheritdoc />
    public int GetEmbeddingDimension() => _options.CurrentValue.Dimension;

    /// <inheritdoc />
    public string GetModelName() => _options.CurrentValue.Model;
}
