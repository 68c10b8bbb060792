/*
 * Builds a landscape view of stored focuses. It reads each focus's JSON from the coherence store
 * and keeps only active focuses with their unexpired items. These are ranked by cosine distance to
 * the query embedding when one exists, or else by most recent update. Recent items, optional hints
 * from a "continuum" vector collection and, when a focus key, query and experience service are all
 * present, a fetched or rebuilt focus graph are added to the response. Malformed focus JSON and
 * hint failures are logged and skipped, while any other exception becomes a failure result with a
 * sanitized message.
 */
using System.Diagnostics;
using System.Text.Json;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Focus;
using ValraVan.Application.Abstractions.Handlers;
using ValraVan.Application.Abstractions.Models;
using ValraVan.Application.Interfaces;
using ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure;
using ValraVan.SharedKernel;
using ValraVan.AI.Embeddings;
using ValraVan.Storage.Abstractions;
using Microsoft.Extensions.Logging;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Queries;

public class LandscapeQueryTool : ILandscapeQueryHandler
{
    private readonly IFocusCoherenceStore _coherenceStore;
    private readonly IEmbeddingCacheService _embeddingCache;
    private readonly IFocusGraphService _focusGraphService;
    /// <summary>
    /// When _vectorStore is null, continuum hints are never looked up and the response carries null
    /// for them.
    /// </summary>
    private readonly IVectorStore? _vectorStore;
    /// <summary>
    /// In this class _experienceService is only checked against null, as one of the conditions for
    /// building a focus graph.
    /// </summary>
    private readonly IExperienceQueries? _experienceService;
    private readonly ILogger<LandscapeQueryTool> _logger;

    public LandscapeQueryTool(
        IFocusCoherenceStore coherenceStore,
        IEmbeddingCacheService embeddingCache,
        IFocusGraphService focusGraphService,
        ILogger<LandscapeQueryTool> logger,
        IVectorStore? vectorStore = null,
        IExperienceQueries? experienceService = null)
    {
        _coherenceStore = coherenceStore ?? throw new ArgumentNullException(nameof(coherenceStore));
        _embeddingCache = embeddingCache ?? throw new ArgumentNullException(nameof(embeddingCache));
        _focusGraphService = focusGraphService ?? throw new ArgumentNullException(nameof(focusGraphService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _vectorStore = vectorStore;
        _experienceService = experienceService;
    }

    public async Task<Result<LandscapeResponse>> HandleAsync(
        LandscapeRequest request,
        CancellationToken cancellationToken = default)
    {
        // Times the whole request, including store reads, embedding, hints and graph work, for
        // DurationMs.
        var sw = Stopwatch.StartNew();

        try
        {
            var now = DateTime.UtcNow;
            float[]? queryVector = null;

            // An embedding failure is not fatal: queryVector stays null and focuses are ordered by
            // recency instead of distance.
            if (!string.IsNullOrEmpty(request.Query))
            {
                var embeddingResult = await _embeddingCache.GetOrComputeEmbeddingAsync(request.Query, cancellationToken).ConfigureAwait(false);
                if (embeddingResult.IsSuccess)
                    queryVector = embeddingResult.Value;
            }

            var focuses = new List<FocusSummary>();
            var allRecentItems = new List<RecentItem>();

            // Each key needs its own store read, and keys whose JSON is null or empty are skipped.
            var focusKeys = await _coherenceStore.GetAllFocusKeysAsync(cancellationToken).ConfigureAwait(false);
            foreach (var fKey in focusKeys)
            {
                var focusJson = await _coherenceStore.GetFocusJsonAsync(fKey, cancellationToken).ConfigureAwait(false);
                if (string.IsNullOrEmpty(focusJson))
                    continue;

                var (summary, recentItems) = ParseFocusData(focusJson, fKey, now, queryVector, request.Focus);
                if (summary != null)
                {
                    focuses.Add(summary);
                    allRecentItems.AddRange(recentItems);
                }
            }

            // A focus without a stored vector has a null distance, which is ranked as 1.0. It
            // therefore sorts after any focus whose distance is below 1.0.
            focuses = queryVector != null
                ? focuses.OrderBy(f => f.Distance ?? 1.0).ToList()
                : focuses.OrderByDescending(f => f.LastUpdated).ToList();

            // Each focus contributes at most five items. The pooled items are re-sorted newest
            // first across all focuses and cut to request.Limit, or 10 when no limit is given.
            var recentActivity = allRecentItems
                .OrderByDescending(i => i.UpdatedAt)
                .Take(request.Limit ?? 10)
                .ToList();

            // Hints receive the full ranked list before the Limit cut, so the current focus is
            // found even when it falls outside the returned page.
            var continuumHints = await GetContinuumHintsAsync(request.Focus, focuses, queryVector, cancellationToken).ConfigureAwait(false);

            FocusGraphInfo? graphInfo = null;
            if (!string.IsNullOrEmpty(request.FocusKey) && !string.IsNullOrEmpty(request.Query) && _experienceService != null)
            {
                // Tries the embedding a second time only when the first attempt at the top of the
                // method produced no vector.
                if (queryVector == null)
                {
                    var qvResult = await _embeddingCache.GetOrComputeEmbeddingAsync(request.Query, cancellationToken).ConfigureAwait(false);
                    queryVector = qvResult.Value;
                }
                if (queryVector != null)
                {
                    var graphResult = await GetOrBuildGraphAsync(
                        request.FocusKey,
                        request.Query,
                        queryVector,
                        request.Include,
                        request.Limit,
                        request.Depth,
                        cancellationToken).ConfigureAwait(false);

                    if (graphResult.IsSuccess)
                        graphInfo = graphResult.Value?.ToInfo();
                }
            }

            sw.Stop();

            // Mode reflects queryVector as it stands now, so a vector obtained by the second
            // attempt yields "semantic" even though the focuses were already ordered by recency.
            return Result<LandscapeResponse>.Success(new LandscapeResponse(
                Mode: queryVector != null ? "semantic" : "temporal",
                Query: request.Query,
                CurrentFocus: request.Focus,
                focuses.Count,
                Focuses: focuses.Take(request.Limit ?? 10).ToList(),
                RecentActivity: recentActivity,
                ContinuumHints: continuumHints,
                Graph: graphInfo!,
                DurationMs: sw.ElapsedMilliseconds));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Landscape query failed");
            // Any exception not handled by the helpers ends up here, such as a coherence store or
            // graph service error.
            return Result<LandscapeResponse>.Failure(new Error("landscape_error", ExceptionSanitizer.Sanitize(ex)));
        }
    }

    /// <summary>
    /// Returns a null summary for an inactive or malformed focus, and the caller then discards that
    /// focus's recent items too.
    /// </summary>
    private (FocusSummary? Summary, List<RecentItem> RecentItems) ParseFocusData(
        string focusJson,
        string fKey,
        DateTime now,
        float[]? queryVector,
        string? currentFocus)
    {
        var recentItems = new List<RecentItem>();

        try
        {
            var focus = JsonSerializer.Deserialize<FocusData>(focusJson, SafeJson.CamelCase);
            // Only the exact, case-sensitive status "active" passes, and JSON that deserializes to
            // null is skipped as well.
            if (focus?.Status != "active")
                return (null, recentItems);

            var items = focus.Items?.Where(item =>
            {
                // An item with a Ttl expires Ttl seconds after CreatedAt. For example, an item
                // created at 10:00:00 with Ttl 300 is kept only while now is before 10:05:00.
                // Items without a Ttl never expire here.
                if (item.Ttl.HasValue)
                    return now < item.CreatedAt.AddSeconds(item.Ttl.Value);
                return true;
            }).ToList() ?? new List<FocusItem>();

            // Uses the newest surviving item's time, and falls back to the focus's own UpdatedAt
            // when there are no items or all of them have expired.
            var lastUpdated = items.Count > 0 ? items.Max(i => i.UpdatedAt) : focus.UpdatedAt;

            double? distance = null;
            if (queryVector != null && focus.FocusVector != null)
            {
                distance = VectorMath.CosineDistance(queryVector, focus.FocusVector);
            }

            // Uses the friendly display name when it differs from the raw key; otherwise the focus
            // text, shortened to 80 characters, becomes the title.
            var displayName = DefaultFocusDisplay.Friendly(fKey);
            var title = displayName != fKey ? displayName : Truncate(focus.FocusText, 80);

            var summary = new FocusSummary(
                Key: fKey,
                Title: title,
                ItemCount: items.Count,
                LastUpdated: lastUpdated,
                Distance: distance,
                IsCurrent: fKey == currentFocus);

            // Takes the first five items in stored order rather than the five newest; the caller
            // sorts them by time later.
            foreach (var item in items.Take(5))
            {
                recentItems.Add(new RecentItem(
                    FocusKey: fKey,
                    ItemKey: item.Key,
                    Type: item.Type,
                    Tags: item.Tags ?? string.Empty,
                    UpdatedAt: item.UpdatedAt));
            }

            return (summary, recentItems);
        }
        catch (JsonException ex)
        {
            // Only JSON errors are absorbed here, and other exceptions propagate to the catch in
            // HandleAsync.
            _logger.LogWarning(ex, "Skipping malformed focus data for {FocusKey}", fKey);
            return (null, recentItems);
        }
    }

    /// <summary>
    /// Returns null rather than an empty list when there is no current focus, no vector store, no
    /// continuum collection or no usable vector, or when the search fails.
    /// </summary>
    private async Task<List<ContinuumHint>?> GetContinuumHintsAsync(
        string? focus,
        List<FocusSummary> focuses,
        float[]? queryVector,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(focus) || _vectorStore == null)
            return null;

        // The current focus must be among the active focuses parsed in this request, otherwise no
        // hints are produced.
        var currentFocus = focuses.FirstOrDefault(f => f.Key == focus);
        if (currentFocus == null)
            return null;

        try
        {
            var continuumExists = await _vectorStore.CollectionExistsAsync("continuum", cancellationToken).ConfigureAwait(false);
            if (!continuumExists)
            {
                _logger.LogInformation("Continuum collection does not exist yet, skipping hints");
                return null;
            }

            // Prefers the query embedding and only embeds the focus title when no query vector
            // exists.
            var focusVec = queryVector;
            if (focusVec == null && !string.IsNullOrEmpty(currentFocus.Title))
            {
                var vecResult = await _embeddingCache.GetOrComputeEmbeddingAsync(currentFocus.Title, cancellationToken).ConfigureAwait(false);
                if (vecResult.IsSuccess) focusVec = vecResult.Value;
            }

            if (focusVec == null)
                return null;

            var hints = await _vectorStore.SearchAsync("continuum", focusVec, 3, 0.3, cancellationToken: cancellationToken).ConfigureAwait(false);
            // Title falls back to the hit's Id when the metadata lacks "key" or holds null there,
            // and Category falls back to an empty string. Scores are rounded to three decimals, so
            // 0.87654 becomes 0.877.
            return hints.Select(r => new ContinuumHint(
                Id: r.Id,
                Title: (r.Metadata?.TryGetValue("key", out var k) == true ? k?.ToString() : null) ?? r.Id,
                Category: (r.Metadata?.TryGetValue("category", out var c) == true ? c?.ToString() : null) ?? string.Empty,
                Score: Math.Round(r.Score, 3))).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Continuum hints search failed");
            return null;
        }
    }

    private async Task<Result<FocusGraph>> GetOrBuildGraphAsync(
        string focusKey,
        string query,
        float[] queryVector,
        int? include,
        int? limit,
        int? depth,
        CancellationToken cancellationToken)
    {
        // A failure to read the stored graph is returned as is, and nothing is built or saved in
        // that case.
        var getResult = await _focusGraphService.GetGraphAsync(focusKey, cancellationToken).ConfigureAwait(false);
        if (getResult.IsFailure)
            return Result<FocusGraph>.Failure(getResult.Error!);

        var graph = getResult.Value;
        // Defaults are 50 for Include, 10 for Limit and 2 for Depth. The config is built before
        // branching because both build paths use it.
        var config = new FocusGraphConfig
        {
            Include = include ?? 50,
            Limit = limit ?? 10,
            Depth = depth ?? 2,
        };

        if (graph == null)
        {
            // With no stored graph the build must succeed, otherwise its error is returned.
            var buildResult = await _focusGraphService.BuildGraphAsync(focusKey, query, queryVector, config, cancellationToken).ConfigureAwait(false);
            if (buildResult.IsFailure)
                return Result<FocusGraph>.Failure(buildResult.Error!);
            graph = buildResult.Value;
        }
        else if (_focusGraphService.ShouldRecenterGraph(graph, queryVector))
        {
            // A failed recenter rebuild is tolerated: the existing graph is kept and saved
            // unchanged.
            var buildResult = await _focusGraphService.BuildGraphAsync(focusKey, query, queryVector, config, cancellationToken).ConfigureAwait(false);
            if (buildResult.IsSuccess)
            {
                graph = buildResult.Value;
                // The counter is incremented on the newly built graph, starting from whatever
                // value BuildGraphAsync gave it.
                graph.RecenterCount++;
            }
        }

        // The graph is saved on every successful path, including when it was neither built nor
        // recentered, and the save's outcome is not checked.
        await _focusGraphService.SaveGraphAsync(graph, cancellationToken).ConfigureAwait(false);

        return Result<FocusGraph>.Success(graph);
    }

    private static string? Truncate(string? text, int maxLength)
    {
        if (text == null) return null;
        // maxLength includes the three-character ellipsis: a 100-character text becomes its first
        // 77 characters plus "...", 80 in total, while text of exactly 80 characters is returned
        // unchanged.
        return text.Length > maxLength ? text[..(maxLength - 3)] + "..." : text;
    }
}
