/*
 * Adapts application-layer query handlers and experience services into UI models. Search, drill
 * and graph traversal each build a request, call one handler, give null when it fails or has no
 * value, and otherwise map the payload through the static mappers below. Recent listing maps top
 * experiences into card results. Related-experience lookup puts an optional exact entity-key match
 * first, then adds similarity hits, optionally reranked, under a 3-second budget; a failure in
 * either stage is logged and whatever was gathered is returned. The repository, logger, reranker
 * and tuning loader may be null, and each is used only when present.
 */
using ValraVan.Application.Abstractions.Handlers;
using ValraVan.Application.Abstractions.Models;
using ValraVan.Application.Abstractions.Semantic;
using ValraVan.Application.Interfaces;
using ValraVan.Domain.Repositories;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using ValraVan.SharedKernel;
using Microsoft.Extensions.Logging;
using ValraVan.AI.Reranking;

namespace ValraVan.Api.Services;

public sealed class ServerSearchService : IUiSearchService
{
    private readonly ISimilarQueryHandler _similarHandler;
    private readonly IDrillQueryHandler _drillHandler;
    private readonly IGraphTraverseHandler _graphHandler;
    private readonly IExperienceQueries _experienceService;
    /// <summary>
    /// When null, the exact entity-key stage of FindRelatedExperiencesAsync is skipped.
    /// </summary>
    private readonly IExperienceRepository? _experienceRepository;
    private readonly ILogger<ServerSearchService>? _logger;
    /// <summary>
    /// When null, similarity hits keep the order and scores that the similarity search returned.
    /// </summary>
    private readonly IRerankerService? _reranker;
    /// <summary>
    /// When null, reranking reads a default-constructed SemanticTuningConfig.
    /// </summary>
    private readonly ISemanticTuningConfigLoader? _tuningLoader;

    public ServerSearchService(
        ISimilarQueryHandler similarHandler,
        IDrillQueryHandler drillHandler,
        IGraphTraverseHandler graphHandler,
        IExperienceQueries experienceService,
        IExperienceRepository? experienceRepository = null,
        ILogger<ServerSearchService>? logger = null,
        IRerankerService? reranker = null,
        ISemanticTuningConfigLoader? tuningLoader = null)
    {
        _similarHandler = similarHandler;
        _drillHandler = drillHandler;
        _graphHandler = graphHandler;
        _experienceService = experienceService;
        _experienceRepository = experienceRepository;
        _logger = logger;
        _reranker = reranker;
        _tuningLoader = tuningLoader;
    }

    /// <summary>
    /// A failed or valueless handler result gives null, not an empty response; each SimilarResult
    /// maps one to one in handler order.
    /// </summary>
    public async Task<UiSearchResponse?> SearchAsync(string query, int limit, string? category, CancellationToken ct)
    {
        var request = new SimilarRequest(query, category, Limit: limit);
        var result = await _similarHandler.HandleAsync(request, ct);

        if (!result.IsSuccess || result.Value is null)
            return null;

        var response = result.Value;
        return new UiSearchResponse(
            response.Query,
            response.TotalResults,
            response.Results.Select(MapSearchResult).ToList(),
            response.DurationMs);
    }

    /// <summary>
    /// Same null rule as search; the id and optional itemKey go into DrillRequest unchanged.
    /// </summary>
    public async Task<UiDrillResponse?> DrillAsync(string id, string? itemKey, CancellationToken ct)
    {
        var request = new DrillRequest(id, itemKey);
        var result = await _drillHandler.HandleAsync(request, ct);

        if (!result.IsSuccess || result.Value is null)
            return null;

        return MapDrillResponse(result.Value);
    }

    /// <summary>
    /// Hops and limit are passed through without clamping, so any bounds are left to the handler.
    /// </summary>
    public async Task<UiGraphTraverseResponse?> TraverseGraphAsync(string experienceId, int hops, int limit, CancellationToken ct)
    {
        var request = new GraphTraverseRequest(experienceId, hops, limit);
        var result = await _graphHandler.HandleAsync(request, ct);

        if (!result.IsSuccess || result.Value is null)
            return null;

        var response = result.Value;
        return new UiGraphTraverseResponse(
            response.StartNode,
            response.Hops,
            response.NodeCount,
            response.Nodes.Select(MapGraphNode).ToList());
    }

    /// <summary>
    /// Unlike the handler-based queries, this never returns null; each experience from
    /// GetTopExperiencesAsync becomes one card.
    /// </summary>
    public async Task<IReadOnlyList<UiSearchResult>> ListRecentAsync(int limit, string? category, CancellationToken ct)
    {
        var experiences = await _experienceService.GetTopExperiencesAsync(limit, category, ct);
        return experiences.Select(MapExperienceToSearchResult).ToList();
    }

    /// <summary>
    /// The preview falls back to Solution when every earlier field is blank; a 250-character
    /// narrative becomes its first 200 characters plus an ellipsis, 201 characters in all.
    /// </summary>
    private static UiSearchResult MapExperienceToSearchResult(Application.DTOs.ExperienceDto e)
    {
        // Use the richest available text field for the preview.
        var preview = !string.IsNullOrWhiteSpace(e.EventNarrative) ? e.EventNarrative
                    : !string.IsNullOrWhiteSpace(e.Problem)        ? e.Problem
                    : !string.IsNullOrWhiteSpace(e.Description)    ? e.Description
                    : !string.IsNullOrWhiteSpace(e.Outcome)        ? e.Outcome
                    : e.Solution;

        // Truncate long text for cards.
        if (preview.Length > 200)
            preview = preview[..200] + "…";

        // A blank Title falls back to the Id, an empty or null tag list gives null Tags, and Score
        // carries the stored quality score, not a similarity score.
        return new UiSearchResult(
            Source: "experience",
            Key: e.Id,
            Title: string.IsNullOrWhiteSpace(e.Title) ? e.Id : e.Title,
            Tags: e.Tags?.Count > 0 ? string.Join(", ", e.Tags) : null,
            Preview: preview,
            Score: e.QualityScore,
            Category: e.Category);
    }

    /// <summary>
    /// Copies each field as is, with no defaults or trimming.
    /// </summary>
    private static UiSearchResult MapSearchResult(SimilarResult r) => new(
        Source: r.Source,
        Key: r.Key,
        Title: r.Title,
        Tags: r.Tags,
        Preview: r.Preview,
        Score: r.Score,
        Category: r.Category);

    /// <summary>
    /// These internal wrappers let other code in the assembly reuse the private mappers.
    /// </summary>
    internal static UiDrillResponse MapDrillResponsePublic(DrillResponse d) => MapDrillResponse(d);
    internal static UiGraphNode MapGraphNodePublic(ValraVan.Application.Abstractions.Models.GraphNode n) => MapGraphNode(n);

    /// <summary>
    /// Null link lists, contributors, attribution and context stay null; non-null ones are rebuilt
    /// as UI records, and every other field is copied directly.
    /// </summary>
    private static UiDrillResponse MapDrillResponse(DrillResponse d) => new()
    {
        Id = d.Id,
        Source = d.Source,
        Title = d.Title,
        Content = d.Content,
        Category = d.Category,
        Tags = d.Tags,
        ParentIds = d.ParentIds,
        ChildIds = d.ChildIds,
        OutgoingLinks = d.OutgoingLinks?.Select(MapDrillLink).ToList(),
        IncomingLinks = d.IncomingLinks?.Select(MapDrillLink).ToList(),
        LinksComputedAt = d.LinksComputedAt,
        CreatedAt = d.CreatedAt,
        UpdatedAt = d.UpdatedAt,
        DurationMs = d.DurationMs,
        Description = d.Description,
        Problem = d.Problem,
        Solution = d.Solution,
        Outcome = d.Outcome,
        CodeExample = d.CodeExample,
        RelatedFiles = d.RelatedFiles,
        RelatedTools = d.RelatedTools,
        RelatedErrors = d.RelatedErrors,
        ConfidenceScore = d.ConfidenceScore,
        UsageCount = d.UsageCount,
        LastRecalledAt = d.LastRecalledAt,
        PositiveFeedback = d.PositiveFeedback,
        NegativeFeedback = d.NegativeFeedback,
        ProjectContext = d.ProjectContext,
        CreatedBy = d.CreatedBy,
        SupersedesId = d.SupersedesId,
        AlternativeIds = d.AlternativeIds,
        Attribution = d.Attribution is null
            ? null
            : new UiDrillAttribution(d.Attribution.Agent, d.Attribution.Model, d.Attribution.Role, d.Attribution.ContributedAt),
        Contributors = d.Contributors?.Select(c =>
            new UiDrillAttribution(c.Agent, c.Model, c.Role, c.ContributedAt)).ToList(),
        Context = d.Context is null
            ? null
            : new UiDrillExperienceContext(
                d.Context.RelatedTickets,
                d.Context.RelatedProjects,
                d.Context.GitHubCommits,
                d.Context.GitHubRepository,
                d.Context.PullRequests,
                d.Context.AffectedSystems,
                d.Context.ErrorCodes,
                d.Context.Environment,
                d.Context.ResolutionTimeMinutes),
        IsEmbedded = d.IsEmbedded
    };

    private static UiDrillGraphLink MapDrillLink(DrillGraphLink l) => new(
        ExperienceId: l.ExperienceId,
        Title: l.Title,
        Relationship: l.Relationship,
        LinkType: l.LinkType,
        Confidence: l.Confidence,
        Distance: l.Distance,
        SharedTags: l.SharedTags);

    /// <summary>
    /// Both link directions go through MapGraphLink, keeping their order.
    /// </summary>
    private static UiGraphNode MapGraphNode(ValraVan.Application.Abstractions.Models.GraphNode n) => new(
        ExperienceId: n.ExperienceId,
        Title: n.Title,
        Category: n.Category,
        Tags: n.Tags,
        OutgoingLinks: n.OutgoingLinks.Select(MapGraphLink).ToList(),
        IncomingLinks: n.IncomingLinks.Select(MapGraphLink).ToList());

    private static UiGraphLink MapGraphLink(ValraVan.Application.Abstractions.Models.GraphLink l) => new(
        SourceId: l.SourceId,
        TargetId: l.TargetId,
        Relationship: l.Relationship,
        LinkType: l.LinkType,
        Confidence: l.Confidence,
        Distance: l.Distance,
        SharedTags: l.SharedTags);

    /// <summary>
    /// Returns at most limit entries, the exact match first when found, and never throws for a
    /// failed lookup stage.
    /// </summary>
    public async Task<IReadOnlyList<UiRelatedExperience>> FindRelatedExperiencesAsync(
        string? aggregateKey,
        string? text,
        int limit = 5,
        CancellationToken ct = default)
    {
        // Keeps the limit between 1 and 20: 0 becomes 1, 50 becomes 20.
        limit = Math.Clamp(limit, 1, 20);
        var results = new List<UiRelatedExperience>();
        // Remembers the exact match so the same experience is not listed again among the
        // similarity hits.
        string? exactId = null;

        // Both a non-empty key and a repository are needed; otherwise only similarity is tried.
        if (!string.IsNullOrEmpty(aggregateKey) && _experienceRepository != null)
        {
            try
            {
                var hit = await _experienceRepository.FindByEntityKeyAsync(aggregateKey, ct);
                if (hit != null)
                {
                    exactId = hit.Id;
                    // The exact match is flagged true with a fixed score of 1.0.
                    results.Add(new UiRelatedExperience(hit.Id, hit.Title, hit.Category, 1.0, true));
                }
            }
            catch (Exception ex) { _logger?.LogWarning(ex, "Related-experiences exact EntityKey lookup failed for {Key}", aggregateKey); }
        }

        // Blank text skips similarity, leaving only the exact match or an empty list.
        if (!string.IsNullOrWhiteSpace(text))
        {
            try
            {
                // Bounded so a slow embedding tier degrades to the exact match only.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The same linked token also bounds the rerank, so search and rerank share these 3
                // seconds.
                cts.CancelAfter(TimeSpan.FromSeconds(3));

                // Asks for limit hits even when the exact match already holds a slot; the loop
                // below trims the total.
                var response = await _experienceService.SearchSimilarAsync(text, limit, 0.6, cancellationToken: cts.Token);

                if (response.IsSuccess && response.Value is not null)
                {
                    // Drops the exact match; when exactId is null, nothing is removed.
                    var hits = response.Value.Where(h => h.Id != exactId).ToList();
                    hits = await RerankHitsAsync(text!, hits, cts.Token);
                    foreach (var hit in hits)
                    {
                        // The cap includes the exact match: with limit 5 and an exact hit, at most
                        // 4 similarity hits are added.
                        if (results.Count >= limit) break;
                        results.Add(new UiRelatedExperience(hit.Id, hit.Title, hit.Category, hit.SimilarityScore, false));
                    }
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Only the local 3-second timeout lands here; a cancellation by the caller fails
                // the filter and is logged by the general handler below.
                _logger?.LogWarning("Related-experiences similarity timed out (embed tier slow/down); returning exact match only");
            }
            catch (Exception ex) { _logger?.LogWarning(ex, "Related-experiences similarity failed; returning exact match only"); }
        }

        // On a stage failure this still holds whatever was added before it.
        return results;
    }

    /// <summary>
    /// Cross-encoder re-rank of similarity hits by their own content (title, problem, solution).
    /// A missing or disabled reranker, or any rerank failure, returns the hits in their
    /// original order.
    /// </summary>
    private async Task<List<ValraVan.Application.DTOs.ExperienceSearchResult>> RerankHitsAsync(
        string query, List<ValraVan.Application.DTOs.ExperienceSearchResult> hits, CancellationToken ct)
    {
        // Zero or one hit has nothing to reorder, so the tuning config is not loaded.
        if (_reranker is null || hits.Count <= 1)
            return hits;

        try
        {
            // The tuning is read on every call, so config changes apply to the next request.
            var tuning = _tuningLoader is not null
                ? await _tuningLoader.GetAsync(ct)
                : new ValraVan.Application.Abstractions.Semantic.SemanticTuningConfig();

            // Either setting keeps the similarity order and scores.
            if (string.Equals(tuning.RerankerMode, "disabled", StringComparison.OrdinalIgnoreCase)
                || string.Equals(tuning.ScoringMode, "embedding-only", StringComparison.OrdinalIgnoreCase))
                return hits;

            // Each document joins the non-blank title, problem and solution, so Title "A", Problem
            // "B" and a blank Solution give "A — B"; all blank gives the Id, keeping docs
            // index-aligned with hits.
            var docs = hits.Select(h => string.Join(" — ",
                new[] { h.Title, h.Problem, h.Solution }.Where(s => !string.IsNullOrWhiteSpace(s)))
                is var d && d.Length > 0 ? d : h.Id).ToList();
            var ranked = await _reranker.RerankAsync(query, docs, cancellationToken: ct);

            // "rerank-blend" mixes the rerank score with the embedding score by weight.
            var blend = string.Equals(tuning.ScoringMode, "rerank-blend", StringComparison.OrdinalIgnoreCase);
            // A weight outside 0 to 1 is pinned to the nearer end.
            var w = Math.Clamp(tuning.RerankBlendWeight, 0.0, 1.0);

            // Hits come back in the order the reranker returns them, each looked up by its index
            // into the original list.
            return ranked.Select(r =>
            {
                var h = hits[r.Index];
                // With blend weight 0.7, a rerank score of 0.9 and a similarity of 0.6, the result
                // is 0.63 + 0.18 = 0.81; without blending, the rerank score replaces the
                // similarity.
                var score = blend ? w * r.Score + (1.0 - w) * h.SimilarityScore : r.Score;
                // The record copy changes only the score and leaves the original hit untouched.
                return h with { SimilarityScore = score };
            }).ToList();
        }
        catch (Exception ex)
        {
            // This also covers failures in loading the tuning config.
            _logger?.LogWarning(ex, "Related-experiences rerank failed; serving embedding-score order");
            return hits;
        }
    }
}
