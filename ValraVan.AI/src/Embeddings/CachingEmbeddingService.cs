/*
 * Puts a distributed cache in front of another embedding service: each text is hashed with the
 * inner model's name into a cache key, stored embeddings are returned on a hit, and only misses
 * reach the inner service, whose non-empty results are written back with an absolute expiry. The
 * single-text path checks, generates and stores in sequence. The batch path starts every lookup at
 * once, sends all misses to the inner service in one batch call, then writes the new entries
 * concurrently. Embeddings are stored as raw float bytes.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.AI.Embeddings;

/// <summary>
/// Caching decorator for IEmbeddingService that caches embeddings using IDistributedCache.
/// </summary>
public class CachingEmbeddingService : IEmbeddingService
{
    private readonly IEmbeddingService _inner;
    private readonly IDistributedCache _cache;
    private readonly EmbeddingCacheOptions _options;
    private readonly ILogger<CachingEmbeddingService> _logger;
    /// <summary>
    /// Holds the UTF-8 bytes of the inner model name followed by a colon. They are computed once
    /// and fed into every hash, so the same text under different models gives different keys.
    /// </summary>
    private readonly byte[] _modelNameBytes;

    /// <summary>
    /// Initializes a new instance of the <see cref="CachingEmbeddingService"/> class.
    /// </summary>
    /// <param name="inner">The inner embedding service to decorate.</param>
    /// <param name="cache">The distributed cache for storing embeddings.</param>
    /// <param name="options">The cache configuration options.</param>
    /// <param name="logger">The logger.</param>
    public CachingEmbeddingService(
        IEmbeddingService inner,
        IDistributedCache cache,
        IOptions<EmbeddingCacheOptions> options,
        ILogger<CachingEmbeddingService> logger)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        // A null options wrapper or value falls back to the defaults: a 7-day duration and the
        // "emb" prefix.
        _options = options?.Value ?? new EmbeddingCacheOptions();
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _modelNameBytes = Encoding.UTF8.GetBytes(_inner.GetModelName() + ":");
    }

    /// <inheritdoc />
    public async Task<float[]> GenerateEmbeddingAsync(string text, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            // Blank input returns an empty array without touching the cache or the inner service.
            return Array.Empty<float>();
        }

        var cacheKey = BuildCacheKey(text);

        // Try to get from cache
        var cachedBytes = await _cache.GetAsync(cacheKey, cancellationToken).ConfigureAwait(false);
        // A null or zero-length cached value counts as a miss.
        if (cachedBytes is { Length: > 0 })
        {
            _logger.LogDebug("Embedding cache hit for key: {CacheKey}", cacheKey);
            return DeserializeEmbedding(cachedBytes);
        }

        _logger.LogDebug("Embedding cache miss for key: {CacheKey}", cacheKey);

        // Generate embedding from inner service
        var embedding = await _inner.GenerateEmbeddingAsync(text, cancellationToken).ConfigureAwait(false);

        // Cache the result
        if (embedding.Length > 0)
        {
            // Empty embeddings are not stored, so a later call asks the inner service again.
            var serialized = SerializeEmbedding(embedding);
            var cacheOptions = new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = _options.CacheDuration
            };

            await _cache.SetAsync(cacheKey, serialized, cacheOptions, cancellationToken).ConfigureAwait(false);
            _logger.LogDebug("Cached embedding for key: {CacheKey}", cacheKey);
        }

        return embedding;
    }

    /// <inheritdoc />
    public async Task<List<float[]>> GenerateEmbeddingsAsync(List<string> texts, CancellationToken cancellationToken = default)
    {
        if (texts is null or { Count: 0 })
        {
            return [];
        }

        var results = new float[texts.Count][];
        var textsToGenerate = new List<(int Index, string Text)>();

        // Step 1: Parallel cache checks - all texts at once
        var cacheKeys = new string[texts.Count];
        // Blank entries get a completed null task, so the array has no gaps for Task.WhenAll and
        // each result stays at its text's index.
        var cacheTasks = new Task<byte[]?>[texts.Count];
        
        for (var i = 0; i < texts.Count; i++)
        {
            var text = texts[i];
            if (string.IsNullOrWhiteSpace(text))
            {
                results[i] = Array.Empty<float>();
                cacheTasks[i] = Task.FromResult<byte[]?>(null);
            }
            else
            {
                cacheKeys[i] = BuildCacheKey(text);
                cacheTasks[i] = _cache.GetAsync(cacheKeys[i], cancellationToken);
            }
        }

        // Await all cache requests in parallel
        var cachedResults = await Task.WhenAll(cacheTasks).ConfigureAwait(false);
        
        // Step 2: Process cache results
        for (var i = 0; i < texts.Count; i++)
        {
            // Only blank texts have a result yet, so this skips them and leaves hits and misses to
            // the code below.
            if (results[i] is not null) continue; // Empty/whitespace
            
            var cachedBytes = cachedResults[i];
            if (cachedBytes is { Length: > 0 })
            {
                results[i] = DeserializeEmbedding(cachedBytes);
            }
            else
            {
                // The original index is kept so each generated embedding can be written back to
                // its input position.
                textsToGenerate.Add((i, texts[i]));
            }
        }

        _logger.LogDebug("Embedding batch: {CacheHits} cache hits, {CacheMisses} cache misses",
            texts.Count - textsToGenerate.Count, textsToGenerate.Count);

        // Generate embeddings for cache misses
        if (textsToGenerate.Count > 0)
        {
            var textsOnly = textsToGenerate.Select(t => t.Text).ToList();
            var generatedEmbeddings = await _inner.GenerateEmbeddingsAsync(textsOnly, cancellationToken).ConfigureAwait(false);

            // Prepare cache write tasks
            var cacheWriteTasks = new List<Task>(textsToGenerate.Count);
            
            for (var i = 0; i < textsToGenerate.Count; i++)
            {
                var (resultIndex, text) = textsToGenerate[i];
                // The i-th generated embedding is paired with the i-th miss, in the order the
                // misses were sent.
                var embedding = generatedEmbeddings[i];
                results[resultIndex] = embedding;

                // Prepare cache write
                if (embedding.Length > 0)
                {
                    // Rebuilding the key from the same text and model bytes gives the same key as
                    // the earlier lookup.
                    var cacheKey = BuildCacheKey(text);
                    var serialized = SerializeEmbedding(embedding);
                    var cacheOptions = new DistributedCacheEntryOptions
                    {
                        AbsoluteExpirationRelativeToNow = _options.CacheDuration
                    };
                    cacheWriteTasks.Add(_cache.SetAsync(cacheKey, serialized, cacheOptions, cancellationToken));
                }
            }

            // Step 3: Parallel cache writes
            if (cacheWriteTasks.Count > 0)
            {
                await Task.WhenAll(cacheWriteTasks).ConfigureAwait(false);
            }
        }

        // The list keeps input order, so blank texts come back as empty arrays in their positions.
        return new List<float[]>(results);
    }

    /// <inheritdoc />
    public int GetEmbeddingDimension() => _inner.GetEmbeddingDimension();

    /// <inheritdoc />
    public string GetModelName() => _inner.GetModelName();

    /// <summary>
    /// The key is the prefix, a colon, and the uppercase hex SHA-256 of the model bytes followed by
    /// the text's UTF-8 bytes. With the default prefix this gives "emb:" plus 64 hex characters,
    /// whatever the text length.
    /// </summary>
    private string BuildCacheKey(string text)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        
        // Include model name for cache separation between different embedding models
        hash.AppendData(_modelNameBytes);
        
        // Stream text directly without intermediate allocation
        var byteCount = Encoding.UTF8.GetByteCount(text);
        // The rented buffer may be longer than requested, so only the first actualBytes bytes are
        // hashed.
        var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(byteCount);
        try
        {
            var actualBytes = Encoding.UTF8.GetBytes(text.AsSpan(), buffer);
            hash.AppendData(buffer.AsSpan(0, actualBytes));
        }
        finally
        {
            // Returning the buffer in finally puts it back in the pool even if encoding or hashing
            // throws.
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
        }

        var hashString = Convert.ToHexString(hash.GetHashAndReset());

        return $"{_options.CacheKeyPrefix}:{hashString}";
    }

    /// <summary>
    /// Each float becomes 4 raw bytes in the machine's native byte order. For example, a 1536-value
    /// embedding takes 6144 bytes.
    /// </summary>
    private static byte[] SerializeEmbedding(float[] embedding)
    {
        var bytes = new byte[embedding.Length * sizeof(float)];
        Buffer.BlockCopy(embedding, 0, bytes, 0, bytes.Length);
        return bytes;
    }

    /// <summary>
    /// The reverse of SerializeEmbedding: the byte count divided by 4 gives the float count, and
    /// the bytes are copied back unchanged.
    /// </summary>
    private static float[] DeserializeEmbedding(byte[] bytes)
    {
        var embedding = new float[bytes.Length / sizeof(float)];
        Buffer.BlockCopy(bytes, 0, embedding, 0, bytes.Length);
        return embedding;
    }
}
