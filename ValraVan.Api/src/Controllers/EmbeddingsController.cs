/*
 * Exposes authenticated HTTP endpoints that turn text into embedding vectors through
 * IEmbeddingService: one text, a batch of texts, or a value read from the conversation cache. Each
 * generation response returns the text, the vector, its length and the model name reported by the
 * service. The cache route builds its key with CacheController.ScopedKey, so it reads the same
 * caller-scoped conversation entries the cache endpoints write. It then sends the stored string
 * down the same single-text generation path.
 */
using ValraVan.AI.Embeddings;
using ValraVan.Application.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace ValraVan.Api.Controllers;

/// <summary>
/// API endpoints for embedding generation and management
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public partial class EmbeddingsController : ControllerBase
{
    private readonly IEmbeddingService _embeddingService;
    private readonly IConversationCacheService _cacheService;

    public EmbeddingsController(
        IEmbeddingService embeddingService,
        IConversationCacheService cacheService,
        ILogger<EmbeddingsController> logger)
    {
        _embeddingService = embeddingService;
        _cacheService = cacheService;
        _logger = logger;
    }

    /// <summary>
    /// Generate an embedding for a single text (POST)
    /// </summary>
    [HttpPost("generate")]
    public async Task<ActionResult<EmbeddingResponse>> Generate(
        [FromBody] GenerateEmbeddingRequest request,
        CancellationToken cancellationToken)
    {
        // Unlike the batch route, no size check runs before the service call.
        var embedding = await _embeddingService.GenerateEmbeddingAsync(request.Text, cancellationToken);

        return Ok(new EmbeddingResponse
        {
            Text = request.Text,
            Embedding = embedding,
            Dimension = embedding.Length,
            Model = _embeddingService.GetModelName()
        });
    }

    /// <summary>
    /// Generate embeddings for multiple texts at once (batch, POST)
    /// </summary>
    [HttpPost("generate/batch")]
    public async Task<ActionResult<BatchEmbeddingResponse>> GenerateBatch(
        [FromBody] BatchGenerateEmbeddingRequest request,
        CancellationToken cancellationToken)
    {
        // Batch limits are checked before any embedding call, so a rejected request costs no model
        // work; 50 texts pass, 51 get a 400.
        if (request.Texts.Count > 50)
        {
            return Problem("Batch size must not exceed 50", statusCode: 400);
        }

        // Length counts UTF-16 chars, not tokens, so a text of exactly 8192 chars passes.
        if (request.Texts.Any(t => t.Length > 8192))
        {
            return Problem("Individual text must not exceed 8192 characters", statusCode: 400);
        }

        var embeddings = await _embeddingService.GenerateEmbeddingsAsync(request.Texts, cancellationToken);

        // Index and Text pair each vector with its input by position, which relies on the service
        // returning one vector per text in input order; an empty result gives Dimension 0.
        return Ok(new BatchEmbeddingResponse
        {
            Embeddings = embeddings.Select((emb, idx) => new EmbeddingResult
            {
                Text = request.Texts[idx],
                Embedding = emb,
                Index = idx
            }).ToList(),
            Dimension = embeddings.FirstOrDefault()?.Length ?? 0,
            Model = _embeddingService.GetModelName()
        });
    }

    /// <summary>
    /// Generate an embedding for a cached value
    /// </summary>
    [HttpPost("cache/{conversationId}/{key}")]
    public async Task<ActionResult<EmbeddingResponse>> GenerateForCache(
        string conversationId,
        string key,
        CancellationToken cancellationToken)
    {
        // Scoped to the caller as CacheController stores it.
        if (CacheController.ScopedKey(User, conversationId) is not { } scoped)
        {
            // A null scoped key fails the pattern, so a caller without the identity claim gets 401
            // before any cache read.
            return Problem(title: "Missing identity claim", statusCode: 401);
        }

        var cacheResult = await _cacheService.GetAsync(scoped, key, false, cancellationToken);
        if (cacheResult.IsFailure)
        {
            // Every lookup failure, whether the key is missing or expired, maps to 404.
            return Problem(title: "Cache entry not found or expired", statusCode: 404);
        }

        var cacheValue = cacheResult.Value!;
        var embedding = await _embeddingService.GenerateEmbeddingAsync(cacheValue, cancellationToken);

        return Ok(new EmbeddingResponse
        {
            Text = cacheValue,
            Embedding = embedding,
            Dimension = embedding.Length,
            Model = _embeddingService.GetModelName()
        });
    }

    /// <summary>
    /// Get embedding model information
    /// </summary>
    [HttpGet("model")]
    [HttpGet("/embeddings/info")]
    public ActionResult<ModelInfoResponse> GetModelInfo()
    {
        // Because the second route starts with a slash, this is reachable both at
        // api/Embeddings/model and at /embeddings/info, outside the controller prefix.
        return Ok(new ModelInfoResponse
        {
            ModelName = _embeddingService.GetModelName(),
            Dimension = _embeddingService.GetEmbeddingDimension()
        });
    }
}
