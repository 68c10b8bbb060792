/*
 * Answers a semantic "similar" query by embedding the query text once through a cache and then
 * collecting candidates into one shared results list. The sources run in this order: a focus graph
 * tied to the request's focus key, experience search, a "continuum" vector collection, and focus
 * items. Focus items come from the vector store or from a scan of the coherence store. A key set
 * removes duplicate graph, experience and continuum entries, but focus items are appended without
 * that check. Category and tag filters then prune the list, and either the reranker or an
 * embedding-score sort orders it. Continuum, focus and reranker failures are logged and skipped,
 * and any other exception becomes a "similar_error" failure result.
 */
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using ValraVan.AI.Embeddings;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Handlers;
using ValraVan.Application.Abstractions.Models;
using ValraVan.Application.Abstractions.Semantic;
using ValraVan.AI.Reranking;
using ValraVan.Application.DTOs;
using ValraVan.Application.Interfaces;
using ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure;
using ValraVan.Storage.Abstractions;
using ValraVan.SharedKernel;
using Microsoft.Extensions.Logging;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Queries;

/// <summary>
/// Tool: similar - Semantic search with FocusGraph support.
/// </summary>
public class SimilarQueryTool : ISimilarQueryHandler
{
    /// <summary>
    /// Read only by the fallback focus scan in SearchActiveFocusesAsync.
    /// </summary>
    private readonly IFocusCoherenceStore _coherenceStore;
    private readonly IEmbeddingCacheService _embeddingCache;
    private readonly IFocusGraphService _focusGraphService;
    private readonly IExperienceQueries _experienceService;
    /// <summary>
    /// Optional. When it is null, the continuum search is skipped and the focus search goes
    /// straight to the coherence-store scan.
    /// </summary>
    private readonly IVectorStore? _vectorStore;
    /// <summary>
    /// Optional. When it is null, HandleAsync orders results by embedding score only, and it may
    /// log why.
    /// </summary>
    private readonly IRerankerService? _reranker;
    private readonly ISemanticTuningConfigLoader _tuningLoader;
    private readonly ILogger<SimilarQueryTool> _logger;
    /// <summary>
    /// Vector-store collection that holds focus items; the continuum search uses the literal name
    /// "continuum" instead.
    /// </summary>
    private const string FocusItemsCollection = "focus_items";

    /// <summary>
    /// The six required dependencies throw ArgumentNullException when null, while the vector store
    /// and reranker default to null and stay optional.
    /// </summary>
    public SimilarQueryTool(
        IFocusCoherenceStore coherenceStore,
        IEmbeddingCacheService embeddingCache,
        IFocusGraphService focusGraphService,
        IExperienceQueries experienceService,
        ISemanticTuningConfigLoader tuningLoader,
        ILogger<SimilarQueryTool> logger,
        IVectorStore? vectorStore = null,
        IRerankerService? reranker = null)
    {
        _coherenceStore = coherenceStore ?? throw new ArgumentNullException(nameof(coherenceStore));
        _embeddingCache = embeddingCache ?? throw new ArgumentNullException(nameof(embeddingCache));
        _focusGraphService = focusGraphService ?? throw new ArgumentNullException(nameof(focusGraphService));
        _experienceService = experienceService ?? throw new ArgumentNullException(nameof(experienceService));
        _tuningLoader = tuningLoader ?? throw new ArgumentNullException(nameof(tuningLoader));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _vectorStore = vectorStore;
        _reranker = reranker;
    }

    /// <summary>
    /// A blank or whitespace query returns an "invalid_input" failure before the tuning loader or
    /// the embedding cache is called.
    /// </summary>
    public async Task<Result<SimilarResponse>> HandleAsync(SimilarRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.Query))
            return Result<SimilarResponse>.Failure(new Error("invalid_input", "Query is required"));

        // The stopwatch starts after validation, and its elapsed milliseconds are reported in the
        // response.
        var sw = Stopwatch.StartNew();
        try
        {
            // Resolve effective thresholds: explicit request override wins; otherwise tuning defaults per source
            var tuning = await _tuningLoader.GetAsync(cancellationToken).ConfigureAwait(false);
            // The request's Limit wins when present; for example, Limit null with DefaultLimit 10
            // gives 10. The limit caps graph nodes, experience hits, the remaining continuum slots
            // and the final list.
            var effectiveLimit = request.Limit ?? tuning.DefaultLimit;

            // Get/compute query embedding via shared cache service.
            var embeddingResult = await _embeddingCache.GetOrComputeEmbeddingAsync(request.Query, cancellationToken).ConfigureAwait(false);
            // An embedding failure is returned unchanged, and no source is searched.
            if (embeddingResult.IsFailure)
                return Result<SimilarResponse>.Failure(embeddingResult.Error);
            var queryVector = embeddingResult.Value;

            var results = new List<SimilarResult>();
            // Stays null unless a focus graph was loaded or built, so the response carries graph
            // info only on that path.
            FocusGraphInfo? graphInfo = null;

            // 1. Check for FocusGraph context (lazy activation)
            if (!string.IsNullOrEmpty(request.FocusKey))
            {
                var graphResult = await GetOrBuildGraphAsync(
                    request.FocusKey,
                    request.Query,
                    queryVector,
                    request.Include,
                    effectiveLimit,
                    request.Depth,
                    tuning.GraphInclude,
                    tuning.GraphDepth,
                    cancellationToken).ConfigureAwait(false);

                // A failed graph lookup or build does not fail the call; the result just holds no
                // graph nodes and the later sources still run.
                if (graphResult.IsSuccess && graphResult.Value != null)
                {
                    var graph = graphResult.Value;
                    graphInfo = graph.ToInfo();
                    var graphNodes = _focusGraphService.GetGraphNodes(graph, effectiveLimit);
                    foreach (var node in graphNodes)
                    {
                        // The score is the inverse of the node distance; for example, a distance
                        // of 0.25 gives 0.75. Tags and Preview are null, so the reranker sees only
                        // the title and key for these entries.
                        results.Add(new SimilarResult(
                            Source: "focus_graph",
                            Key: node.Id,
                            Title: node.Title,
                            Tags: null,
                            Preview: null,
                            Score: 1.0 - node.Distance,
                            Category: node.Category,
                            UsageCount: 0));
                    }
                }
            }

            // 2. When soft-link reranking is enabled, trim the focus-graph candidates
            // to the top N by score
            if (tuning.RerankApplyToSoftLinks && results.Count > tuning.RerankSoftLinkTopN)
            {
                // Trimming runs only when the flag is on and there are more than TopN nodes; for
                // example, 12 nodes with TopN 5 keep the 5 highest-scoring nodes.
                results = results
                    .OrderByDescending(r => r.Score)
                    .Take(tuning.RerankSoftLinkTopN)
                    .ToList();
            }

            // 3. Search experiences.
            // Short circuit: a focus-graph hit is already the strongest signal, so when
            // graph nodes were found this pass is skipped unless soft-link reranking is enabled.
            var seenKeys = new HashSet<string>(results.Select(r => r.Key));
            // Experience search runs when the graph produced nothing, or whenever soft-link
            // reranking is on.
            if (results.Count == 0 || tuning.RerankApplyToSoftLinks)
            {
                var experienceResults = await _experienceService.SearchSimilarAsync(
                    request.Query, effectiveLimit, tuning.SimilarExperienceMinScore, request.Category, cancellationToken).ConfigureAwait(false);

                // A failed experience search is treated as an empty list, not as an error.
                var experienceList = experienceResults.IsSuccess ? experienceResults.Value : new List<ExperienceSearchResult>();
                foreach (var exp in experienceList)
                {
                    // HashSet.Add returns false for a key already present, so the first source to
                    // produce a key keeps it; a graph node wins over an experience with the same
                    // id.
                    if (seenKeys.Add(exp.Id))
                    {
                        // Tags are joined with spaces so SplitTags can split them again later. The
                        // preview joins problem and solution with an arrow and is cut to 200
                        // characters.
                        results.Add(new SimilarResult(
                            Source: "experience",
                            Key: exp.Id,
                            Title: exp.Title,
                            Tags: string.Join(" ", exp.Tags ?? new List<string>()),
                            Preview: Truncate(exp.Problem + " → " + exp.Solution, 200),
                            Score: exp.SimilarityScore,
                            Category: exp.Category,
                            UsageCount: exp.UsageCount));
                    }
                }
            }

            // 4. Search continuum (timeline of events) — only if still below limit
            if (_vectorStore is not null && results.Count < effectiveLimit)
            {
                try
                {
                    if (await _vectorStore.CollectionExistsAsync("continuum", cancellationToken).ConfigureAwait(false))
                    {
                        // Asks only for the slots still open; for example, with a limit of 10 and
                        // 7 results so far it requests 3. The guard above keeps this count above
                        // zero.
                        var continuumResults = await _vectorStore.SearchAsync("continuum", queryVector, effectiveLimit - results.Count, tuning.ContinuumMinScore, null, cancellationToken).ConfigureAwait(false);
                        foreach (var r in continuumResults)
                        {
                            // Uses the metadata "key" when present and non-null, otherwise the
                            // point id, so continuum entries can be deduplicated against
                            // experience ids.
                            var key = r.Metadata?.TryGetValue("key", out var k) == true ? k?.ToString() ?? r.Id : r.Id;
                            if (seenKeys.Add(key))
                            {
                                results.Add(new SimilarResult(
                                    Source: "continuum",
                                    Key: key,
                                    Title: r.Metadata?.TryGetValue("title", out var t) == true ? t?.ToString() : null,
                                    Tags: r.Metadata?.TryGetValue("tags", out var tags) == true ? tags?.ToString() : null,
                                    Preview: r.Metadata?.TryGetValue("preview", out var p) == true ? p?.ToString() : null,
                                    Score: r.Score,
                                    Category: r.Metadata?.TryGetValue("category", out var c) == true ? c?.ToString() : null,
                                    UsageCount: 0));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any continuum error, including a failed existence check, is logged as a
                    // warning, and the results gathered so far are kept.
                    _logger.LogWarning(ex, "Continuum search failed, continuing without");
                }
            }

            // Focus items are appended straight into results with keys of the form
            // "focusKey/itemKey" and are not checked against seenKeys.
            await SearchActiveFocusesAsync(request.Query, queryVector, effectiveLimit, tuning.FocusItemMinScore, results).ConfigureAwait(false);
            // Filters run after every source, so the final list can be shorter than the limit even
            // when the sources returned more.
            results = ApplyResultFilters(results, request.Category, request.Tags);

            // The reranker runs unless it is disabled or scoring mode is "embedding-only"
            // (which promises no re-ranker step). request.Rerank is the per-call opt-out:
            // rerank=false skips the step and falls back to embedding-score ordering,
            // unless RerankerMode is "required".
            var requireReranker = string.Equals(tuning.RerankerMode, "required", StringComparison.OrdinalIgnoreCase);
            // The reranker is off when RerankerMode is "disabled" or ScoringMode is
            // "embedding-only", whatever the request says.
            var rerankerEnabled = !string.Equals(tuning.RerankerMode, "disabled", StringComparison.OrdinalIgnoreCase)
                               && !string.Equals(tuning.ScoringMode, "embedding-only", StringComparison.OrdinalIgnoreCase);
            // Mode "required" reranks even when request.Rerank is false; in other modes only an
            // explicit false opts out. For example, mode "optional" with Rerank null still counts
            // as a request.
            var rerankRequested = (requireReranker || request.Rerank != false) && rerankerEnabled;
            // With zero or one result there is nothing to reorder, so the code takes the plain
            // sort path.
            if (rerankRequested && _reranker is not null && results.Count > 1)
            {
                results = await RerankResultsAsync(request.Query, results, effectiveLimit, tuning, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // Logs only when reranking would have run but no reranker is wired: a warning when
                // it is required, debug otherwise.
                if (rerankRequested && _reranker is null && results.Count > 1)
                {
                    // Surface the silent degradation so an operator sees why ordering is embedding-score-only.
                    // required = fail-closed degraded (no reranker built); optional = best-effort embedding order.
                    if (requireReranker)
                    {
                        _logger.LogWarning(
                            "similar(): RerankerMode=required but no IRerankerService is wired — returning {Count} results in embedding-score order (DEGRADED). Wire the reranker (Plugins:TEI:RerankEndpoint) or set RerankerMode=optional/disabled.",
                            results.Count);
                    }
                    else
                    {
                        _logger.LogDebug(
                            "similar(): rerank requested but no IRerankerService is wired (RerankerMode={Mode}); returning {Count} results in embedding-score order",
                            tuning.RerankerMode, results.Count);
                    }
                }
                // In this branch, this is the only place the combined list is cut to
                // effectiveLimit.
                results = results
                    .OrderByDescending(r => r.Score)
                    .Take(effectiveLimit)
                    .ToList();
            }

            sw.Stop();
            // The count is taken after filtering and truncation, so it matches the list returned.
            return Result<SimilarResponse>.Success(new SimilarResponse(request.Query, results.Count, results, graphInfo, sw.ElapsedMilliseconds));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Similar query failed");
            // The exception text passes through ExceptionSanitizer before it reaches the caller;
            // the full exception goes only to the log.
            return Result<SimilarResponse>.Failure(new Error("similar_error", ExceptionSanitizer.Sanitize(ex)));
        }
    }

    /// <summary>
    /// Re-rank embedding-retrieved candidates with the cross-encoder and order by the reranker score.
    /// On reranker failure logs at warning level and returns the
    /// embedding-score ordering — never fails the whole call.
    ///   embedding-only  → not used here (HandleAsync skips the rerank step entirely).
    ///   rerank-blend    → final = weight*rerank + (1-weight)*embedding.
    ///   adaptive        → final = reranker score (reranker is authoritative when wired).
    /// Unknown / empty mode behaves like adaptive.
    /// </summary>
    private async Task<List<SimilarResult>> RerankResultsAsync(
        string query,
        List<SimilarResult> results,
        int limit,
        SemanticTuningConfig tuning,
        CancellationToken cancellationToken)
    {
        // Reranks the candidates. In "rerank-blend" mode the final score mixes the reranker and
        // embedding scores; in any other mode the reranker score replaces the embedding score. Any
        // exception falls back to the embedding-score order.
        try
        {
            // Texts keep the same order as results, so each reranked item's Index maps back to its
            // original entry.
            var texts = results.Select(BuildCandidateText).ToList();
            // topN is the limit, so the reranker's output also sets how many results come back.
            var reranked = await _reranker!.RerankAsync(query, texts, topN: limit, cancellationToken).ConfigureAwait(false);
            var blend = string.Equals(tuning.ScoringMode, "rerank-blend", StringComparison.OrdinalIgnoreCase);
            // The weight is clamped to the range 0 to 1. For example, w 0.7, a rerank score of 0.9
            // and an embedding score of 0.5 give 0.63 + 0.15 = 0.78.
            var w = Math.Clamp(tuning.RerankBlendWeight, 0.0, 1.0);
            return reranked.Select(r =>
            {
                var original = results[r.Index];
                var combined = blend ? (w * r.Score) + ((1.0 - w) * original.Score) : r.Score;
                // The with expression copies the result and changes only Score, so source, key and
                // category survive the rerank.
                return original with { Score = combined };
            }).OrderByDescending(r => r.Score).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Reranker failed for query of length {Length}; falling back to embedding-score ordering",
                query.Length);
            // Same ordering and cut as the non-rerank path in HandleAsync, so a reranker failure
            // looks like reranking was off.
            return results.OrderByDescending(r => r.Score).Take(limit).ToList();
        }
    }

    /// <summary>
    /// Skips null or whitespace parts and joins the rest with a dash; for example, title "A", no
    /// preview, tags "x y" and key "k" give "A — x y — k".
    /// </summary>
    private static string BuildCandidateText(SimilarResult r)
    {
        // Title + Preview + Tags + Key gives the cross-encoder enough textual signal
        // — embedding cosine alone often misses lexical matches the reranker catches
        var parts = new[] { r.Title, r.Preview, r.Tags, r.Key }
            .Where(s => !string.IsNullOrWhiteSpace(s));
        return string.Join(" — ", parts);
    }

    /// <summary>
    /// Loads the saved graph for the focus key, builds it when none exists, rebuilds it when the
    /// service says the query has drifted, and then saves it.
    /// </summary>
    private async Task<Result<FocusGraph?>> GetOrBuildGraphAsync(
        string focusKey,
        string query,
        float[] queryVector,
        int? include,
        int limit,
        int? depth,
        int defaultInclude,
        int defaultDepth,
        CancellationToken cancellationToken)
    {
        var graphResult = await _focusGraphService.GetGraphAsync(focusKey, cancellationToken).ConfigureAwait(false);
        if (graphResult.IsFailure)
            return Result<FocusGraph?>.Failure(graphResult.Error);

        var graph = graphResult.Value;
        // Include and depth come from the request when given, otherwise from the tuning defaults;
        // Limit is always the effective limit.
        var config = new FocusGraphConfig
        {
            Include = include ?? defaultInclude,
            Limit = limit,
            Depth = depth ?? defaultDepth
        };

        // With no saved graph, a build failure is returned as a failure, which HandleAsync treats
        // as "no graph nodes".
        if (graph == null)
        {
            var buildResult = await _focusGraphService.BuildGraphAsync(focusKey, query, queryVector, config, cancellationToken).ConfigureAwait(false);
            if (buildResult.IsFailure)
                return Result<FocusGraph?>.Failure(buildResult.Error);
            graph = buildResult.Value;
        }
        else if (_focusGraphService.ShouldRecenterGraph(graph, queryVector))
        {
            // A failed rebuild is ignored, and the existing graph is saved and returned unchanged.
            var rebuildResult = await _focusGraphService.BuildGraphAsync(focusKey, query, queryVector, config, cancellationToken).ConfigureAwait(false);
            if (rebuildResult.IsSuccess)
            {
                graph = rebuildResult.Value;
                // The counter is bumped on the newly built graph, before it is saved below.
                graph.RecenterCount++;
            }
        }

        // The graph is saved on every successful path, even when it was loaded and not rebuilt.
        await _focusGraphService.SaveGraphAsync(graph, cancellationToken).ConfigureAwait(false);
        return Result<FocusGraph?>.Success(graph);
    }

    /// <summary>
    /// Tries the vector-store collection first and returns if it exists. The coherence-store scan
    /// runs only with no store, a missing collection, or an exception.
    /// </summary>
    private async Task SearchActiveFocusesAsync(string query, float[] queryVector, int limit, double scoreThreshold, List<SimilarResult> results)
    {
        // Try Qdrant first (fast semantic search)
        if (_vectorStore is not null)
        {
            try
            {
                if (await _vectorStore.CollectionExistsAsync(FocusItemsCollection).ConfigureAwait(false))
                {
                    var qdrantResults = await _vectorStore.SearchAsync(FocusItemsCollection, queryVector, limit, scoreThreshold).ConfigureAwait(false);
                    foreach (var r in qdrantResults)
                    {
                        // Expired items are deleted best-effort and skipped; a failed delete is
                        // logged at debug level and does not stop the loop.
                        if (FocusItemExpiry.IsExpired(r.Metadata, DateTime.UtcNow))
                        {
                            try { await _vectorStore.DeleteAsync(FocusItemsCollection, r.Id).ConfigureAwait(false); }
                            catch (Exception ex) { _logger.LogDebug(ex, "Could not delete expired focus item {Id}", r.Id); }
                            continue;
                        }
                        // A missing focusKey becomes "unknown", and a missing itemKey falls back
                        // to the point id.
                        var focusKey = r.Metadata?.TryGetValue("focusKey", out var fk) == true ? fk?.ToString() : "unknown";
                        var itemKey = r.Metadata?.TryGetValue("itemKey", out var ik) == true ? ik?.ToString() : r.Id;
                        var tags = r.Metadata?.TryGetValue("tags", out var t) == true ? t?.ToString() : null;
                        var preview = r.Metadata?.TryGetValue("preview", out var p) == true ? p?.ToString() : null;
                        results.Add(new SimilarResult(
                            Source: "focus",
                            Key: $"{focusKey}/{itemKey}",
                            Title: itemKey,
                            Tags: tags,
                            Preview: preview,
                            Score: r.Score,
                            Category: focusKey,
                            UsageCount: 0));
                    }
                    // The logged count includes expired items that were skipped above.
                    _logger.LogDebug("Qdrant focus search returned {Count} results", qdrantResults.Count());
                    // Returning here skips the coherence scan even when the collection had no
                    // hits.
                    return;
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Qdrant focus search failed, falling back to store");
            }
        }

        // Fallback: slow scan through coherence store (only if Qdrant unavailable or collection missing)
        try
        {
            var focusKeys = await _coherenceStore.GetAllFocusKeysAsync().ConfigureAwait(false);
            // With no focus keys, nothing is appended.
            if (!focusKeys.Any()) return;

            var focusJsonMap = await _coherenceStore.GetMultipleFocusJsonAsync(focusKeys).ConfigureAwait(false);
            foreach (var (focusKey, json) in focusJsonMap)
            {
                // Checked only before each focus, against all results including earlier sources.
                // For example, with a limit of 10 the scan stops once 20 results exist, though one
                // focus can still push the list past that.
                if (results.Count >= limit * 2) break;
                if (string.IsNullOrEmpty(json)) continue;
                try
                {
                    var focusData = JsonSerializer.Deserialize<FocusData>(json, SafeJson.CamelCase);
                    // Only focuses whose status is exactly "active" and that have items are
                    // considered.
                    if (focusData?.Status != "active" || focusData.Items == null) continue;

                    // Only the first five items of each focus are scored.
                    foreach (var item in focusData.Items.Take(5)) // Limit items per focus
                    {
                        if (FocusItemExpiry.IsExpired(item.Ttl, item.CreatedAt, DateTime.UtcNow)) continue;
                        if (item.Vector == null) continue;

                        var distance = VectorMath.CosineDistance(queryVector, item.Vector);
                        // Score is the inverse of cosine distance, and the strict comparison below
                        // drops items scoring exactly at the threshold.
                        var score = 1.0 - distance;
                        if (score > scoreThreshold)
                        {
                            results.Add(new SimilarResult(
                                Source: "focus",
                                Key: $"{focusKey}/{item.Key}",
                                Title: item.Key,
                                Tags: item.Tags,
                                Preview: Truncate(item.Content, 150),
                                Score: score,
                                Category: focusKey,
                                UsageCount: 0));
                        }
                    }
                }
                catch (JsonException)
                {
                    // Skip invalid focus data
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Focus search failed, continuing without");
        }
    }

    /// <summary>
    /// Category must match case-insensitively, so results with a null category drop out when a
    /// category is given. Every requested tag must appear among the result's tags.
    /// </summary>
    private static List<SimilarResult> ApplyResultFilters(List<SimilarResult> results, string? category, string? tags)
    {
        IEnumerable<SimilarResult> filtered = results;

        if (!string.IsNullOrWhiteSpace(category))
            filtered = filtered.Where(r => string.Equals(r.Category, category, StringComparison.OrdinalIgnoreCase));

        var wantedTags = SplitTags(tags);
        if (wantedTags.Count > 0)
        {
            filtered = filtered.Where(r =>
            {
                var itemTags = SplitTags(r.Tags);
                return wantedTags.All(itemTags.Contains);
            });
        }

        // When neither filter applies, the same list instance is returned without copying.
        return filtered == results ? results : filtered.ToList();
    }

    /// <summary>
    /// Splits on commas, spaces and semicolons, trims entries and drops empty ones into a
    /// case-insensitive set; for example, "A, b;c" gives {A, b, c}.
    /// </summary>
    private static HashSet<string> SplitTags(string? tags) =>
        string.IsNullOrWhiteSpace(tags)
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(tags.Split(TagSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), StringComparer.OrdinalIgnoreCase);

    private static readonly char[] TagSeparators = { ',', ' ', ';' };

    private static string? Truncate(string? text, int maxLength)
    {
        if (text == null) return null;
        // Keeps maxLength - 3 characters plus "...", so the output is exactly maxLength long; for
        // example, 250 characters cut at 200 give 197 characters plus the dots.
        return text.Length <= maxLength ? text : text[..(maxLength - 3)] + "...";
    }
}
