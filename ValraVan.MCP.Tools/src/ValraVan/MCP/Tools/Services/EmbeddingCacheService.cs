using System.Buffers;
using System.Text;
using ValraVan.Application.Abstractions;
using ValraVan.AI.Embeddings;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ValraVan.SharedKernel;
using ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure;

namespace ValraVan.MCP.Tools.Services;

/// <summary>
/// ENG-011: Configuration for embedding cache invalidation.
/// TTL and model version control when cached embeddings are considered stale.
/// </summary>
public class EmbeddingCacheOptions
{
    /// <summary>
    /// How long a cached embedding remains valid (ENG-011).
    /// Default: 5 minutes. Configure via appsettings.json "ValraVan:EmbeddingCache:CacheDuration".
    /// Examples: "00:05:00" (5 min), "01:00:00" (1 hour), "1.00:00:00" (1 day).
    /// </summary>
    public TimeSpan CacheDuration { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Model version identifier for cache compatibility (ENG-011).
    /// Different model versions use isolated cache buckets via hash prefix.
    /// Default: "default". Configure via appsettings.json "ValraVan:EmbeddingCache:ModelVersion".
    /// Examples: "text-embedding-3-small", "BAAI/bge-m3", "v1.0"
    /// </summary>
    public string ModelVersion { get; set; } = "default";
}

/// <summary>
/// Content-hash-based embedding cache service.
/// Uses SHA-256 hash of text (+ model version) as cache key.
/// 
/// Implementation uses span-based UTF8 hashing with a pooled buffer for the text bytes.
/// </summary>
public partial class EmbeddingCacheService : IEmbeddingCacheService
{
    private readonly IEmbeddingCacheStore _cacheStore;
    private readonly IEmbeddingService _embeddingService;
    private readonly ILogger<EmbeddingCacheService> _logger;
    private readonly EmbeddingCacheOptions _options;

    public EmbeddingCacheService(
        IEmbeddingCacheStore cacheStore,
        IEmbeddingService embeddingService,
        ILogger<EmbeddingCacheService> logger,
        IOptions<EmbeddingCacheOptions>? options = null)
    {
        _cacheStore = cacheStore ?? throw new ArgumentNullException(nameof(cacheStore));
        _embeddingService = embeddingService ?? throw new ArgumentNullException(nameof(embeddingService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Without options the defaults apply: a 5-minute duration and the model version "default".
        _options = options?.Value ?? new EmbeddingCacheOptions();
    }

    public async Task InvalidateAsync(string text, CancellationToken cancellationToken = default)
    {
        // Null or whitespace text is ignored; no hash is computed and nothing is deleted.
        if (string.IsNullOrWhiteSpace(text))
            return;

        try
        {
            var textHash = ComputeHash(text);
            await _cacheStore.DeleteAsync(textHash, cancellationToken).ConfigureAwait(false);
            // The 64-character hex hash is cut to its first 8 characters for the log.
            _logger.LogDebug("Embedding cache invalidated for hash {Hash}", textHash.Substring(0, 8));
        }
        catch (Exception ex)
        {
            // Failures are only logged; a stale entry may then remain until it expires.
            _logger.LogWarning(ex, "Failed to invalidate embedding cache");
        }
    }

    /// <summary>
    /// Compute a content hash from text for embedding cache lookup (ENG-011).
    /// </summary>
    /// <param name="text">Text to hash</param>
    /// <returns>SHA-256 hash as hex string</returns>
    /// <remarks>
    /// ENG-011 enhancement: Model version is prepended to the hash input,
    /// so embeddings from different model versions (e.g., different dimensions
    /// or trained on different data) have completely isolated cache buckets.
    /// This prevents incorrect vector search results if models are upgraded.
    /// </remarks>
    private string ComputeHash(string text)
    {
        // ENG-011: Model version is prepended to hash input
        // Different model versions use isolated cache buckets
        using var hasher = System.Security.Cryptography.IncrementalHash.CreateHash(
            System.Security.Cryptography.HashAlgorithmName.SHA256);
        // The version and a ':' separator come before the text, so the same text under another
        // model version hashes to a different key.
        hasher.AppendData(Encoding.UTF8.GetBytes(_options.ModelVersion));
        hasher.AppendData(":"u8);
        var byteCount = Encoding.UTF8.GetByteCount(text);
        // The rented buffer may be larger than byteCount, so only the bytes actually written are
        // hashed. The buffer is returned without clearing, so text bytes stay in the pool.
        var buf = ArrayPool<byte>.Shared.Rent(byteCount);
        try
        {
            var written = Encoding.UTF8.GetBytes(text.AsSpan(), buf);
            hasher.AppendData(buf.AsSpan(0, written));
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buf);
        }
        // The result is uppercase hex, so stores comparing keys must match that case.
        return Convert.ToHexString(hasher.GetHashAndReset());
    }
}
