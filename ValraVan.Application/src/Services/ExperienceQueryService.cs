/*
 * Answers read requests for experiences: lookup by id, semantic search, paging by category and
 * ranking by quality. Semantic search is the one multi-step path. The request is validated and a
 * distributed cache is checked. On a miss, the query text is turned into an embedding, the vector
 * store returns matching ids with scores, and the repository loads the full records. Those records
 * are merged with the scores, sorted and cached. Embedding and vector calls run through the
 * resilience policy, while repository and cache calls are made directly. DTO mapping goes through
 * ExperienceMapper.
 */
using System.Globalization;
using System.Text.Json;
using FluentValidation;
using ValraVan.AI.Embeddings;
using ValraVan.Storage.Abstractions;
using ValraVan.Application.DTOs;
using ValraVan.Application.Resilience;

using ValraVan.Domain.Repositories;

using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Services;

/// <summary>
/// Handles read-only Experience queries and search operations:
/// GetExperience, SearchSimilar, GetByCategory, GetTopExperiences.
/// No domain events published — pure query side.
/// </summary>
public class ExperienceQueryService
{
    private readonly IExperienceRepository _experienceRepository;
    private readonly IVectorStore _vectorStore;
    private readonly IEmbeddingService _embeddingService;
    private readonly IValidator<SearchExperienceRequest> _searchValidator;
    private readonly IApplicationResiliencePolicy _resiliencePolicy;
    private readonly IDistributedCache _cache;
    private readonly ILogger<ExperienceQueryService> _logger;

    /// <summary>
    /// Vector collection name for experiences.
    /// </summary>
    private const string VectorCollectionName = "experiences";

    public ExperienceQueryService(
        IExperienceRepository experienceRepository,
        IVectorStore vectorStore,
        IEmbeddingService embeddingService,
        IValidator<SearchExperienceRequest> searchValidator,
        IApplicationResiliencePolicy resiliencePolicy,
        IDistributedCache cache,
        ILogger<ExperienceQueryService> logger)
    {
        _experienceRepository = experienceRepository;
        _vectorStore = vectorStore;
        _embeddingService = embeddingService;
        _searchValidator = searchValidator;
        _resiliencePolicy = resiliencePolicy;
        _cache = cache;
        _logger = logger;
    }

    // ==================== GetExperience ====================

    public async Task<ValraVan.SharedKernel.Result<ExperienceDto>> GetExperienceAsync(string id, CancellationToken cancellationToken = default)
    {
        // A missing record is reported as a NotFound failure result rather than null; an exception
        // thrown by the repository itself still propagates to the caller.
        var experience = await _experienceRepository.GetByIdAsync(id, cancellationToken).ConfigureAwait(false);

        if (experience is null)
        {
            return ValraVan.SharedKernel.Result<ExperienceDto>.Failure(ValraVan.SharedKernel.Error.NotFound("Experience", id));
        }

        return ValraVan.SharedKernel.Result<ExperienceDto>.Success(ExperienceMapper.MapToDto(experience));
    }

    // ==================== SearchSimilar ====================

    public async Task<ValraVan.SharedKernel.Result<List<ExperienceSearchResult>>> SearchSimilarAsync(
        string query,
        int limit = 10,
        double scoreThreshold = 0.7,
        string? category = null,
        CancellationToken cancellationToken = default)
    {
        // Validate search request
        var request = new SearchExperienceRequest
        {
            Query = query,
            Category = category,
            Limit = limit,
            MinConfidence = scoreThreshold
        };

        // The score threshold is checked under MinConfidence, so the validator's rules for that
        // property are what bound scoreThreshold.
        var validationResult = await _searchValidator.ValidateAsync(request, cancellationToken).ConfigureAwait(false);

        if (!validationResult.IsValid)
        {
            return ValraVan.SharedKernel.Result<List<ExperienceSearchResult>>.Failure(
                ValraVan.SharedKernel.Error.Validation(validationResult.ToString()));
        }

        // Check cache for identical search query
        var cacheKey = $"search:{ExperienceMapper.ComputeHash(query)}:{limit.ToString(CultureInfo.InvariantCulture)}:{category ?? "all"}:{scoreThreshold.ToString(CultureInfo.InvariantCulture)}";
        // The key above is built with invariant culture, so the threshold 0.7 is written as 0.7 on
        // every server locale. For example, limit 10, no category and threshold 0.7 give
        // search:<64 hex chars>:10:all:0.7. Any change to a parameter therefore produces a
        // different key.
        var cached = await _cache.GetStringAsync(cacheKey, cancellationToken).ConfigureAwait(false);
        if (cached is not null)
        {
            // A hit skips embedding and vector search entirely. The deserialized list becomes the
            // method's result through an implicit conversion to Result, so a cached answer can be
            // up to thirty seconds older than the stores.
            return JsonSerializer.Deserialize<List<ExperienceSearchResult>>(cached)!;
        }

        // Generate embedding with resilience, then search vectors
        var queryEmbedding = await _resiliencePolicy.ExecuteAsync(
            async ct => await _embeddingService.GenerateEmbeddingAsync(query, ct).ConfigureAwait(false),
            cancellationToken
        ).ConfigureAwait(false);

        // Without a category, null is passed as the filter rather than an empty dictionary; with
        // one, the only filter entry uses the key "category".
        Dictionary<string, object?>? filter = category is not null
            ? new Dictionary<string, object?> { ["category"] = category }
            : null;

        var searchResults = await _resiliencePolicy.ExecuteAsync(
            async ct => await _vectorStore.SearchAsync(
                VectorCollectionName,
                queryEmbedding,
                limit,
                scoreThreshold,
                filter,
                ct).ConfigureAwait(false),
            cancellationToken
        ).ConfigureAwait(false);

        // Load full experiences from the repository
        var ids = searchResults.Select(r => r.Id).ToList();
        // Loads only the ids the vector store returned. A hit with no stored record simply yields
        // no entry in the results.
        var experiences = await _experienceRepository.FindByIdsAsync(ids, cancellationToken).ConfigureAwait(false);

        // Relies on the vector store returning each id at most once, since ToDictionary throws on
        // a duplicate key.
        var scoreMap = searchResults.ToDictionary(r => r.Id, r => r.Score);

        // Sorting is done here because the repository's return order is not tied to the vector
        // ranking. Hits scored 0.91 and 0.78 come out in that order whatever order FindByIdsAsync
        // used. Any record without a score falls back to 0 and sorts last.
        var results = experiences
            .Select(exp =>
            {
                var score = scoreMap.GetValueOrDefault(exp.Id, 0);
                return new ExperienceSearchResult
                {
                    Id = exp.Id,
                    Title = exp.Title,
                    Category = exp.Category,
                    Problem = exp.Problem,
                    Solution = exp.Solution,
                    SimilarityScore = score,
                    ConfidenceScore = exp.ConfidenceScore,
                    QualityScore = exp.GetQualityScore(),
                    Tags = exp.Tags,
                    UsageCount = exp.UsageCount,
                    ParentId = exp.ParentId,
                    SupersedesId = exp.SupersedesId,
                    AlternativeIds = exp.AlternativeIds
                };
            })
            .OrderByDescending(r => r.SimilarityScore)
            .ToList();

        // Cache the search result for 30 seconds
        var cachePayload = JsonSerializer.Serialize(results);
        // Only reached after every earlier step succeeded, so a failed or thrown search leaves
        // nothing in the cache.
        await _cache.SetStringAsync(cacheKey, cachePayload, new DistributedCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(30)
        }, cancellationToken).ConfigureAwait(false);

        return ValraVan.SharedKernel.Result<List<ExperienceSearchResult>>.Success(results);
    }

    // ==================== GetByCategory ====================

    public async Task<List<ExperienceDto>> GetByCategoryAsync(
        string category,
        int page = 1,
        int pageSize = 20,
        CancellationToken cancellationToken = default)
    {
        // Page and page size pass straight to the repository. Only the items are returned, so any
        // paging totals in the paged result are dropped.
        var pagedResult = await _experienceRepository.GetPagedByCategoryAsync(category, page, pageSize, cancellationToken).ConfigureAwait(false);
        return pagedResult.Items.Select(ExperienceMapper.MapToDto).ToList();
    }

    // ==================== GetTopExperiences ====================

    public async Task<List<ExperienceDto>> GetTopExperiencesAsync(
        int limit = 10,
        string? category = null,
        CancellationToken cancellationToken = default)
    {
        // Fetch extra and sort in-memory by quality score (feedback ratio is computed, not a DB column)
        var fetchSize = Math.Max(limit * 3, 50);
        // For example, limit 10 fetches max(30, 50) = 50 rows and limit 40 fetches 120. Only this
        // first feedback-ordered page is re-ranked, so an experience outside it cannot appear even
        // if its quality score is higher.
        var pagedResult = await _experienceRepository.GetPagedByFeedbackAsync(category, 1, fetchSize, cancellationToken).ConfigureAwait(false);

        // Take returns fewer than limit items when the fetched page holds fewer. The quality score
        // is computed once per item for the sort and again inside MapToDto.
        return pagedResult.Items
            .OrderByDescending(e => e.GetQualityScore())
            .Take(limit)
            .Select(ExperienceMapper.MapToDto)
            .ToList();
    }
}
