using ValraVan.AI.Embeddings;
using Microsoft.AspNetCore.Mvc;

namespace ValraVan.Api.Controllers;

/// <summary>
/// Controller for embedding generation operations.
/// Provides endpoints for generating semantic embeddings from text.
///
/// **Model Initialization:**
/// The embedding service downloads the model from Hugging Face on first use.
/// This may take 10-30 seconds on first request. Subsequent requests use the cached model.
///
/// **Network Requirements:**
/// First request requires internet access to download the model (~25MB).
/// Cached at ~/.cache/huggingface/hub/ (or Docker volume).
///
/// **Model Info:**
/// - Model: all-MiniLM-L6-v2
/// - Dimension: 384
/// - Performance: ~5-15ms per text on CPU
/// - Quality: 56.3 MTEB score (good for semantic search)
/// </summary>
public partial class EmbeddingsController
{
    private readonly ILogger<EmbeddingsController> _logger;

    /// <summary>
    /// Generates an embedding vector for the provided text.
    /// </summary>
    /// <param name="request">The embedding request containing the text to embed.</param>
    /// <returns>An EmbeddingResponse containing the 384-dimensional vector and metadata.</returns>
    /// <remarks>
    /// **First Request:** Model download occurs on first use.
    /// This may take 10-30 seconds depending on connection speed.
    /// Subsequent requests will be fast (< 20ms).
    ///
    /// **Model:**
    /// - Name: all-MiniLM-L6-v2
    /// - Dimension: 384 floats
    /// - Performance: ~5-15ms on CPU, ~3-8ms on GPU
    /// - Quality: Optimal for semantic search
    /// </remarks>
    [HttpPost("/embeddings/generate")]
    [ProducesResponseType(typeof(EmbeddingResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(object), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(object), StatusCodes.Status500InternalServerError)]
    public async Task<IActionResult> GenerateEmbedding([FromBody] GenerateEmbeddingRequest request)
    {
        // Text can still be null when the JSON sends null, which overrides the empty-string
        // default. The length is therefore read null-safely and logged as 0.
        _logger.LogInformation("Received request to generate embedding for text: {TextLength} characters",
            request.Text?.Length ?? 0);

        try
        {
            // Whitespace-only text is rejected with 400 just like null or empty text, so "   "
            // never reaches the service.
            if (string.IsNullOrWhiteSpace(request.Text))
            {
                _logger.LogWarning("Received empty text in embedding request");
                return BadRequest(new { error = "Text parameter is required" });
            }

            // The first call may include the model download described above, so this await can
            // take seconds.
            var embedding = await _embeddingService.GenerateEmbeddingAsync(request.Text);

            _logger.LogInformation(
                "Successfully generated embedding for text: {Dimension} dimensions",
                embedding.Length);

            // Dimension is taken from the returned vector, not from the service's Dimension
            // property, so it always equals Embedding.Length. Model is a fixed string here while
            // /info reports the service's ModelName, so keep the two in step when the model
            // changes.
            return Ok(new EmbeddingResponse
            {
                Text = request.Text,
                Embedding = embedding,
                Dimension = embedding.Length,
                Model = "all-MiniLM-L6-v2"
            });
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("not yet implemented"))
        {
            // This branch is reached only for an InvalidOperationException whose message contains
            // "not yet implemented". The match is on message text, so any other
            // InvalidOperationException goes to the 500 branch below. The exception is not logged
            // because this state is expected.
            _logger.LogError("Embedding service not yet implemented");
            return StatusCode(StatusCodes.Status501NotImplemented, new
            {
                error = "Embedding service not yet implemented",
                details = "The pluggable embedding service interface is available, but AI model integration is pending.",
                hint = "See EmbeddingService.cs for integration instructions with Ollama, vLLM, or local models."
            });
        }
        catch (Exception ex)
        {
            // Every other failure becomes a 500, and ex.Message is copied into details, so
            // exception messages reach the client.
            _logger.LogError(ex, "Error generating embedding");
            return StatusCode(StatusCodes.Status500InternalServerError, new
            {
                error = "Error generating embedding",
                details = ex.Message
            });
        }
    }

    /// <summary>
    /// Generates embeddings for multiple texts in a single request.
    /// Model is loaded once and reused - much faster than individual requests.
    /// </summary>
    /// <param name="request">Batch request containing list of texts to embed.</param>
    /// <returns>BatchEmbeddingResponse with all embeddings.</returns>
    /// <remarks>
    /// **Performance:**
    /// - Single request: ~5-15ms per text
    /// - Batch request (100 texts): ~500-800ms total (6-8ms per text)
    ///
    /// **Recommended:** Use batches of 50-100 texts per request.
    /// </remarks>
    [HttpPost("/embeddings/generate-batch")]
    [ProducesResponseType(typeof(BatchEmbeddingResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(object), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(object), StatusCodes.Status500InternalServerError)]
    public async Task<IActionResult> GenerateBatchEmbeddings([FromBody] BatchGenerateEmbeddingRequest request)
    {
        // Texts may be null for the same reason as Text in the single request, so the logged count
        // falls back to 0.
        _logger.LogInformation("Received batch embedding request for {Count} texts", request.Texts?.Count ?? 0);

        try
        {
            // Only the list itself is checked: null or empty gives 400. Individual null or blank
            // entries are handed to the service as they are.
            if (request.Texts == null || request.Texts.Count == 0)
            {
                _logger.LogWarning("Received empty batch in embedding request");
                return BadRequest(new { error = "Texts parameter is required and must contain at least 1 item" });
            }

            var embeddings = await _embeddingService.GenerateEmbeddingsAsync(request.Texts);
            // The dimension comes from the first vector and assumes every vector has the same
            // length. It is 0 if the service returns no vectors.
            var dimension = embeddings.Count > 0 ? embeddings[0].Length : 0;

            // Each vector is paired with the input at the same position, so the service must
            // return one vector per text in input order; three texts give Index 0, 1 and 2. Extra
            // vectors make Texts[index] throw, which ends in a 500. With fewer vectors, only that
            // many texts are listed.
            var response = new BatchEmbeddingResponse
            {
                Embeddings = embeddings.Select((embedding, index) => new EmbeddingResult
                {
                    Text = request.Texts[index],
                    Embedding = embedding,
                    Index = index
                }).ToList(),
                Dimension = dimension,
                Model = "all-MiniLM-L6-v2"
            };

            _logger.LogInformation(
                "Successfully generated {Count} embeddings, {Dimension} dimensions each",
                embeddings.Count,
                dimension);

            return Ok(response);
        }
        catch (Exception ex)
        {
            // Unlike the single endpoint there is no 501 branch. Every failure here returns 500
            // with the exception message.
            _logger.LogError(ex, "Error generating batch embeddings");
            return StatusCode(StatusCodes.Status500InternalServerError, new { error = "Error generating batch embeddings", details = ex.Message });
        }
    }
}

/// <summary>
/// Request model for single embedding generation.
/// </summary>
public record GenerateEmbeddingRequest
{
    /// <summary>
    /// Gets or sets the text to embed.
    /// </summary>
    public string Text { get; set; } = string.Empty;
}

/// <summary>
/// Request model for batch embedding generation.
/// </summary>
public record BatchGenerateEmbeddingRequest
{
    /// <summary>
    /// Gets or sets the list of texts to embed.
    /// </summary>
    public List<string> Texts { get; set; } = new();
}

/// <summary>
/// Response model containing embedding vector and metadata for single text.
/// </summary>
public record EmbeddingResponse
{
    /// <summary>
    /// Gets the embedded text.
    /// </summary>
    public string Text { get; init; } = string.Empty;

    /// <summary>
    /// Gets the embedding vector (384 dimensions for all-MiniLM-L6-v2).
    /// </summary>
    public float[] Embedding { get; init; } = Array.Empty<float>();

    /// <summary>
    /// Gets the embedding dimension.
    /// </summary>
    public int Dimension { get; init; }

    /// <summary>
    /// Gets the model used for embedding.
    /// </summary>
    public string Model { get; init; } = string.Empty;
}

/// <summary>
/// Response model containing batch embedding results.
/// </summary>
public record BatchEmbeddingResponse
{
    /// <summary>
    /// Gets the list of embedding results.
    /// </summary>
    public List<EmbeddingResult> Embeddings { get; init; } = new();

    /// <summary>
    /// Gets the embedding dimension.
    /// </summary>
    public int Dimension { get; init; }

    /// <summary>
    /// Gets the model used for embedding.
    /// </summary>
    public string Model { get; init; } = string.Empty;
}

/// <summary>
/// Single embedding result in a batch.
/// </summary>
public record EmbeddingResult
{
    /// <summary>
    /// Gets the embedded text.
    /// </summary>
    public string Text { get; init; } = string.Empty;

    /// <summary>
    /// Gets the embedding vector.
    /// </summary>
    public float[] Embedding { get; init; } = Array.Empty<float>();

    /// <summary>
    /// Gets the index in the input batch.
    /// </summary>
    public int Index { get; init; }
}

/// <summary>
/// Response model containing embedding model information.
/// </summary>
public record ModelInfoResponse
{
    /// <summary>
    /// Gets the model name.
    /// </summary>
    public string ModelName { get; init; } = string.Empty;

    /// <summary>
    /// Gets the embedding dimension.
    /// </summary>
    public int Dimension { get; init; }
}
