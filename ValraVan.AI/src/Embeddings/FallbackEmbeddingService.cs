using Microsoft.Extensions.Logging;

namespace ValraVan.AI.Embeddings;

/// <summary>
/// Fallback embedding service that tries a primary provider first,
/// and switches to a secondary provider on failure.
/// </summary>
public class FallbackEmbeddingService : IEmbeddingService
{
    private readonly IEmbeddingService _primary;
    private readonly IEmbeddingService _secondary;
    private readonly ILogger<FallbackEmbeddingService> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="FallbackEmbeddingService"/> class.
    /// </summary>
    /// <param name="primary">The primary embedding service (used first).</param>
    /// <param name="secondary">The secondary embedding service (used on primary failure).</param>
    /// <param name="logger">The logger instance.</param>
    public FallbackEmbeddingService(
        IEmbeddingService primary,
        IEmbeddingService secondary,
        ILogger<FallbackEmbeddingService> logger)
    {
        // The constructor fails at construction time rather than on the first embedding call.
        _primary = primary ?? throw new ArgumentNullException(nameof(primary));
        _secondary = secondary ?? throw new ArgumentNullException(nameof(secondary));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Generates an embedding using the primary provider, falling back to secondary on failure.
    /// </summary>
    /// <param name="text">The text to embed.</param>
    /// <param name="cancellationToken">Optional cancellation token.</param>
    /// <returns>The generated embedding vector.</returns>
    public async Task<float[]> GenerateEmbeddingAsync(string text, CancellationToken cancellationToken = default)
    {
        try
        {
            // Cancellation is excluded from the fallback below. A cancelled request propagates and
            // does not retry on the secondary.
            return await _primary.GenerateEmbeddingAsync(text, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Both GetModelName calls run inside the catch. If either of them throws, that
            // exception replaces the original failure.
            _logger.LogWarning(ex, "Primary embedding provider ({PrimaryModel}) failed, falling back to secondary ({SecondaryModel})",
                _primary.GetModelName(), _secondary.GetModelName());
            // If the secondary also fails, its exception reaches the caller and the primary's
            // error is known only from the warning log. The secondary may produce a different
            // dimension than GetEmbeddingDimension reports.
            return await _secondary.GenerateEmbeddingAsync(text, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Generates embeddings for multiple texts using the primary provider, falling back to secondary on failure.
    /// </summary>
    /// <param name="texts">The texts to embed.</param>
    /// <param name="cancellationToken">Optional cancellation token.</param>
    /// <returns>A list of generated embedding vectors.</returns>
    public async Task<List<float[]>> GenerateEmbeddingsAsync(List<string> texts, CancellationToken cancellationToken = default)
    {
        try
        {
            return await _primary.GenerateEmbeddingsAsync(texts, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Primary embedding provider ({PrimaryModel}) failed for batch of {Count} texts, falling back to secondary ({SecondaryModel})",
                _primary.GetModelName(), texts.Count, _secondary.GetModelName());
            // The whole batch is retried on the secondary, even if the primary failed partway
            // through.
            return await _secondary.GenerateEmbeddingsAsync(texts, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Gets the embedding dimension of the primary provider.
    /// </summary>
    public int GetEmbeddingDimension() => _primary.GetEmbeddingDimension();

    /// <summary>
    /// Gets a combined model name indicating fallback configuration.
    /// </summary>
    public string GetModelName() => $"{_primary.GetModelName()}+fallback:{_secondary.GetModelName()}";
}
