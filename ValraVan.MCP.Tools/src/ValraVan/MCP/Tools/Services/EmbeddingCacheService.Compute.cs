/*
 * Embeds text through a cache keyed by a hash of the text. A cached, non-empty JSON array is
 * returned as is; otherwise the embedding service is called and its vector written back. Failures
 * reading or writing the cache are only logged, so the cache never decides the outcome. A failure
 * from the service becomes an EmbeddingError result with a sanitized message, while cancellation
 * from it propagates.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ValraVan.SharedKernel;

namespace ValraVan.MCP.Tools.Services;

public partial class EmbeddingCacheService
{
    /// <summary>
    /// Returns the cached embedding of <paramref name="text"/>, or generates it and caches it for
    /// <see cref="EmbeddingCacheOptions.CacheDuration"/>. A failing cache store is logged and
    /// bypassed; a failing embedding service yields a failure result.
    /// </summary>
    public async Task<Result<float[]>> GetOrComputeEmbeddingAsync(string text, CancellationToken cancellationToken = default)
    {
        // Blank text is rejected before hashing, so it never reaches the cache or the service.
        if (string.IsNullOrWhiteSpace(text))
            return Result<float[]>.Failure(Error.Validation("Text to embed is empty"));

        var textHash = ComputeHash(text);
        try
        {
            var cached = await _cacheStore.GetAsync(textHash, cancellationToken).ConfigureAwait(false);
            // An empty cached array counts as a miss, and unparsable JSON is caught below, so both
            // fall through to generation.
            if (!string.IsNullOrEmpty(cached) && JsonSerializer.Deserialize<float[]>(cached) is { Length: > 0 } hit)
                return Result<float[]>.Success(hit);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Embedding cache read failed");
        }

        float[] embedding;
        try
        {
            embedding = await _embeddingService.GenerateEmbeddingAsync(text, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Embedding generation failed");
            return Result<float[]>.Failure(new Error(ErrorCodes.EmbeddingError, ExceptionSanitizer.Sanitize(ex)));
        }

        try
        {
            // The vector is stored for CacheDuration under the same hash the read used; an empty
            // vector is still stored and returned, though a later read treats it as a miss.
            await _cacheStore.SetAsync(textHash, JsonSerializer.Serialize(embedding), _options.CacheDuration, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Embedding cache write failed");
        }
        return Result<float[]>.Success(embedding);
    }
}
