/*
 * Resolves one ID to a detailed DrillResponse by trying sources in a fixed order: the experience
 * service, then a focus item named by a "focus/key" ID, then every focus holding the request's
 * ItemKey, then the optional vector store's continuum collection. The first source that returns a
 * hit wins, and later sources are not consulted. An experience hit is enriched with graph links,
 * and the linked experiences' titles are fetched concurrently; a graph failure is only logged and
 * still yields a successful drill. Any other exception becomes a "drill_error" failure, and
 * running out of sources gives "not_found".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Storage.Abstractions;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Handlers;
using ValraVan.Application.Abstractions.Models;
using ValraVan.Application.DTOs;
using ValraVan.Application.Interfaces;
using ValraVan.Domain.ValueObjects;
using ValraVan.SharedKernel;
using Microsoft.Extensions.Logging;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Queries;

/// <summary>
/// Core implementation of the drill query handler.
/// Deep retrieval by ID with graph links and confidence scoring.
/// </summary>
public class DrillQueryTool : IDrillQueryHandler
{
    private readonly IFocusCoherenceStore _coherenceStore;
    private readonly IExperienceService _experienceService;
    private readonly IExperienceGraphService _graphService;
    /// <summary>
    /// May be null. When it is, step 4 of HandleAsync is skipped, and GetFromContinuumAsync depends
    /// on that guard before dereferencing it.
    /// </summary>
    private readonly IVectorStore? _vectorStore;
    private readonly ILogger<DrillQueryTool> _logger;
    /// <summary>
    /// Collection name used both for the existence check and for the record lookup in
    /// GetFromContinuumAsync.
    /// </summary>
    private const string ContinuumCollection = "continuum";

    /// <summary>
    /// Initializes a new instance of the <see cref="DrillQueryTool"/> class.
    /// </summary>
    /// <param name="coherenceStore">Focus coherence store for drilling focus items.</param>
    /// <param name="experienceService">Experience service for drilling experience items.</param>
    /// <param name="graphService">Graph service for building link graphs.</param>
    /// <param name="logger">Logger instance.</param>
    /// <param name="vectorStore">Optional vector store for drilling vector records.</param>
    public DrillQueryTool(
        IFocusCoherenceStore coherenceStore,
        IExperienceService experienceService,
        IExperienceGraphService graphService,
        ILogger<DrillQueryTool> logger,
        IVectorStore? vectorStore = null)
    {
        // Required dependencies throw on null; only the vector store may be absent.
        _coherenceStore = coherenceStore ?? throw new ArgumentNullException(nameof(coherenceStore));
        _experienceService = experienceService ?? throw new ArgumentNullException(nameof(experienceService));
        _graphService = graphService ?? throw new ArgumentNullException(nameof(graphService));
        _vectorStore = vectorStore;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public async Task<Result<DrillResponse>> HandleAsync(
        DrillRequest request,
        CancellationToken cancellationToken = default)
    {
        // Whitespace-only IDs are rejected before any store is queried.
        if (string.IsNullOrWhiteSpace(request.Id))
        {
            return Result<DrillResponse>.Failure(
                new Error("invalid_input", "ID is required"));
        }

        // Started after validation, so the reported DurationMs covers every lookup attempted,
        // including failed earlier sources.
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // 1. Try as experience
            var experienceResult = await _experienceService.GetExperienceAsync(request.Id, cancellationToken).ConfigureAwait(false);
            // A failed lookup is not an error here; control falls through to the focus and vector
            // sources. Every ID is tried as an experience first, composite "focus/key" IDs
            // included.
            if (experienceResult.IsSuccess)
            {
                var experience = experienceResult.Value;

                // The recall is recorded before graph enrichment, so a later graph failure does
                // not undo it; if recording throws, the outer catch turns the whole drill into
                // "drill_error".
                if (request.Recall)
                {
                    await _experienceService.RecordRecallAsync(request.Id, cancellationToken).ConfigureAwait(false);
                }

                // Enrich with link graph
                List<DrillGraphLink>? outgoing = null;
                List<DrillGraphLink>? incoming = null;
                // Materialized-link provenance: surfaced so a consumer can
                // tell which drills were served from a memoized snapshot
                // versus a live graph walk (served-from-cache signal).
                DateTime? linksComputedAt = null;

                // Isolates enrichment: any exception here is logged at debug level, and the
                // response is still returned with whatever link lists were assigned before the
                // throw.
                try
                {
                    var node = await _graphService.GetGraphNodeAsync(request.Id, cancellationToken).ConfigureAwait(false);
                    // Both lists stay null, with no timestamp, when the node has no links at all.
                    // If only one direction has links, the other becomes an empty list rather than
                    // null.
                    if (node.OutgoingLinks.Count > 0 || node.IncomingLinks.Count > 0)
                    {
                        // ExperienceId holds the far end of each link: TargetId for outgoing,
                        // SourceId for incoming. Title starts as null and is filled in below; the
                        // link type is its enum name in lower case.
                        outgoing = node.OutgoingLinks.Select(l => new DrillGraphLink(
                            l.TargetId, null, l.Relationship,
                            l.LinkType.ToString().ToLowerInvariant(),
                            l.Confidence, l.Distance, l.SharedTags)).ToList();

                        incoming = node.IncomingLinks.Select(l => new DrillGraphLink(
                            l.SourceId, null, l.Relationship,
                            l.LinkType.ToString().ToLowerInvariant(),
                            l.Confidence, l.Distance, l.SharedTags)).ToList();

                        // Carry the snapshot timestamp only when a materialized
                        // snapshot is served (links present).
                        linksComputedAt = node.LinksComputedAt;
                    }

                    // Resolve titles for linked experiences
                    if (outgoing?.Count > 0 || incoming?.Count > 0)
                    {
                        // Deduplicates IDs that appear in several links or in both directions. For
                        // example, B linked both to and from this node is fetched once, not twice.
                        var linkedIds = new HashSet<string>();
                        if (outgoing != null)
                            linkedIds.UnionWith(outgoing.Select(l => l.ExperienceId));
                        if (incoming != null)
                            linkedIds.UnionWith(incoming.Select(l => l.ExperienceId));

                        // Each lookup runs concurrently once Task.WhenAll enumerates the lazy
                        // Select. A failure or exception yields a null title for that ID only, so
                        // one bad lookup cannot fail the rest.
                        var titleTasks = linkedIds.Select(async linkedId =>
                        {
                            try
                            {
                                var linkedResult = await _experienceService.GetExperienceAsync(linkedId, cancellationToken).ConfigureAwait(false);
                                return linkedResult.IsSuccess
                                    ? (linkedId, linkedResult.Value.Title)
                                    : (linkedId, (string?)null);
                            }
                            catch
                            {
                                return (linkedId, (string?)null);
                            }
                        });

                        var titleResults = await Task.WhenAll(titleTasks).ConfigureAwait(false);
                        // Keys are unique because they came from the HashSet, so ToDictionary
                        // cannot hit a duplicate key. IDs whose titles could not be resolved are
                        // left out.
                        var titleMap = titleResults.Where(t => t.Item2 != null)
                            .ToDictionary(t => t.Item1, t => t.Item2!);

                        // When no title resolved, the lists are kept as built, with every Title
                        // null.
                        if (titleMap.Count > 0)
                        {
                            // Records are copied via `with`; a link whose ID is missing from the
                            // map gets a null Title from GetValueOrDefault.
                            outgoing = outgoing?.Select(l => l with
                            {
                                Title = titleMap.GetValueOrDefault(l.ExperienceId)
                            }).ToList();

                            incoming = incoming?.Select(l => l with
                            {
                                Title = titleMap.GetValueOrDefault(l.ExperienceId)
                            }).ToList();
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Graph links unavailable for {Id}", request.Id);
                }

                // Stopped after enrichment, so DurationMs includes the graph and title lookups.
                sw.Stop();

                // Content is a fixed "Problem/Solution" layout. Empty collections and blank
                // strings are normalized to null, while null Tags becomes an empty string.
                // Attribution is stamped with CreatedAt and each contributor with UpdatedAt.
                return Result<DrillResponse>.Success(new DrillResponse(
                    Id: experience.Id,
                    Source: "experience",
                    Title: experience.Title,
                    Content: $"Problem:\n{experience.Problem}\n\nSolution:\n{experience.Solution}",
                    Category: experience.Category,
                    Tags: string.Join(", ", experience.Tags ?? new List<string>()),
                    ParentIds: experience.ParentId != null ? new[] { experience.ParentId } : null,
                    ChildIds: experience.ChildIds is { Count: > 0 } ? experience.ChildIds : null,
                    CreatedAt: experience.CreatedAt,
                    UpdatedAt: experience.UpdatedAt,
                    DurationMs: sw.ElapsedMilliseconds,
                    OutgoingLinks: outgoing,
                    IncomingLinks: incoming,
                    LinksComputedAt: linksComputedAt,
                    Description: NullIfEmpty(experience.Description),
                    Problem: NullIfEmpty(experience.Problem),
                    Solution: NullIfEmpty(experience.Solution),
                    Outcome: NullIfEmpty(experience.Outcome),
                    CodeExample: experience.CodeExample,
                    RelatedFiles: experience.RelatedFiles is { Count: > 0 } ? experience.RelatedFiles : null,
                    RelatedTools: experience.RelatedTools is { Count: > 0 } ? experience.RelatedTools : null,
                    RelatedErrors: experience.RelatedErrors is { Count: > 0 } ? experience.RelatedErrors : null,
                    ConfidenceScore: experience.ConfidenceScore,
                    UsageCount: experience.UsageCount,
                    LastRecalledAt: experience.LastRecalledAt,
                    PositiveFeedback: experience.PositiveFeedbackCount,
                    NegativeFeedback: experience.NegativeFeedbackCount,
                    ProjectContext: experience.ProjectContext,
                    CreatedBy: experience.CreatedBy,
                    SupersedesId: experience.SupersedesId,
                    EntityKey: NullIfEmpty(experience.EntityKey),
                    AlternativeIds: experience.AlternativeIds is { Count: > 0 } ? experience.AlternativeIds : null,
                    Attribution: experience.Attribution != null
                        ? new DrillAttribution(
                            experience.Attribution.Agent,
                            experience.Attribution.Model,
                            experience.Attribution.Role,
                            experience.CreatedAt)
                        : null,
                    Contributors: experience.Contributors is { Count: > 0 }
                        ? experience.Contributors.Select(c => new DrillAttribution(
                            c.Agent, c.Model, c.Role, experience.UpdatedAt)).ToList()
                        : null,
                    Context: experience.Context is not null
                        ? new DrillExperienceContext(
                            RelatedTickets: experience.Context.RelatedTickets is { Count: > 0 }
                                ? experience.Context.RelatedTickets
                                : null,
                            RelatedProjects: experience.Context.RelatedProjects is { Count: > 0 }
                                ? experience.Context.RelatedProjects
                                : null,
                            GitHubCommits: experience.Context.GitHubCommits is { Count: > 0 }
                                ? experience.Context.GitHubCommits
                                : null,
                            GitHubRepository: experience.Context.GitHubRepository,
                            PullRequests: experience.Context.PullRequests is { Count: > 0 }
                                ? experience.Context.PullRequests
                                : null,
                            AffectedSystems: experience.Context.AffectedSystems is { Count: > 0 }
                                ? experience.Context.AffectedSystems
                                : null,
                            ErrorCodes: experience.Context.ErrorCodes is { Count: > 0 }
                                ? experience.Context.ErrorCodes
                                : null,
                            Environment: experience.Context.Environment,
                            ResolutionTimeMinutes: experience.Context.ResolutionTimeMinutes)
                        : null,
                    IsEmbedded: experience.IsEmbedded));
            }

            // 2. Try focus store (composite key "focus/key")
            if (request.Id.Contains('/'))
            {
                // A count of 2 keeps any further slashes in the item key. For example, "notes/a/b"
                // becomes focus "notes" and item "a/b", and "/x" becomes focus "" and item "x".
                var parts = request.Id.Split('/', 2);
                // No cancellation token is passed, and a miss here continues to the ItemKey scan
                // below.
                var focusResult = await GetFromFocusAsync(parts[0], parts.Length > 1 ? parts[1] : request.ItemKey).ConfigureAwait(false);
                if (focusResult != null)
                {
                    sw.Stop();
                    return Result<DrillResponse>.Success(focusResult with { DurationMs = sw.ElapsedMilliseconds });
                }
            }

            // 3. Try with provided item key
            if (!string.IsNullOrEmpty(request.ItemKey))
            {
                // Scans focus keys in the order the store returns them, reading one focus document
                // per key until an item with ItemKey matches. The first match wins, even if later
                // focuses hold the same key.
                var focusKeys = await _coherenceStore.GetAllFocusKeysAsync(cancellationToken).ConfigureAwait(false);
                foreach (var focusKey in focusKeys)
                {
                    var focusResult = await GetFromFocusAsync(focusKey, request.ItemKey).ConfigureAwait(false);
                    if (focusResult != null)
                    {
                        sw.Stop();
                        return Result<DrillResponse>.Success(focusResult with { DurationMs = sw.ElapsedMilliseconds });
                    }
                }
            }

            // 4. Try vector records
            if (_vectorStore != null)
            {
                // request.Id is used as the record key in the continuum collection.
                var vectorResult = await GetFromContinuumAsync(request.Id, cancellationToken).ConfigureAwait(false);
                if (vectorResult != null)
                {
                    sw.Stop();
                    return Result<DrillResponse>.Success(vectorResult with { DurationMs = sw.ElapsedMilliseconds });
                }
            }

            // Reached only when no source produced a response.
            sw.Stop();
            return Result<DrillResponse>.Failure(
                new Error("not_found", $"Item '{request.Id}' not found"));
        }
        catch (Exception ex)
        {
            // The full exception goes to the log, while the caller receives only the sanitized
            // message.
            _logger.LogError(ex, "Drill query failed for {Id}", request.Id);
            return Result<DrillResponse>.Failure(
                new Error("drill_error", ExceptionSanitizer.Sanitize(ex, false)));
        }
    }

    /// <summary>
    /// Treats blank and whitespace-only strings as absent, so the response omits them instead of
    /// carrying empty values.
    /// </summary>
    private static string? NullIfEmpty(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Materializes a record by id from the vector store's continuum collection.
    /// </summary>
    private async Task<DrillResponse?> GetFromContinuumAsync(
        string key,
        CancellationToken cancellationToken)
    {
        // A missing collection returns null instead of throwing, so HandleAsync falls through to
        // "not_found".
        if (!await _vectorStore!.CollectionExistsAsync(ContinuumCollection, cancellationToken).ConfigureAwait(false))
            return null;
        var entry = await _vectorStore.GetAsync(ContinuumCollection, key, cancellationToken).ConfigureAwait(false);
        if (entry is null)
            return null;

        // A missing key or a null value gives null; any other value is turned into a string via
        // ToString. Title falls back from "title" to "key" to the record ID, so it is never null.
        string? Meta(string name) => entry.Metadata.TryGetValue(name, out var v) ? v?.ToString() : null;
        return new DrillResponse(
            Id: entry.Id,
            Source: "continuum",
            Title: Meta("title") ?? Meta("key") ?? entry.Id,
            Content: Meta("content") ?? Meta("preview"),
            Category: Meta("category"),
            Tags: Meta("tags"),
            ParentIds: null,
            ChildIds: null,
            CreatedAt: default,
            UpdatedAt: default,
            DurationMs: 0);
    }

    /// <summary>
    /// Returns null for an empty item key, missing or empty focus JSON, an unknown item or
    /// unparsable JSON, so the caller can keep searching. Exceptions other than JsonException
    /// propagate to HandleAsync's outer catch.
    /// </summary>
    private async Task<DrillResponse?> GetFromFocusAsync(string focusKey, string? itemKey)
    {
        if (string.IsNullOrEmpty(itemKey))
            return null;

        var focusJson = await _coherenceStore.GetFocusJsonAsync(focusKey).ConfigureAwait(false);
        if (string.IsNullOrEmpty(focusJson))
            return null;

        try
        {
            var focusData = JsonSerializer.Deserialize<FocusData>(focusJson, SafeJson.CamelCase);
            // String == is ordinal and case-sensitive, so "Key" does not match "key". A null Items
            // list also yields null.
            var item = focusData?.Items?.FirstOrDefault(i => i.Key == itemKey);
            if (item == null)
                return null;

            // The ID is rebuilt in "focus/key" form and Category is the focus key. DurationMs is 0
            // here because the caller overwrites it with the stopwatch value.
            return new DrillResponse(
                Id: $"{focusKey}/{itemKey}",
                Source: "focus",
                Title: item.Key,
                Content: item.Content,
                Category: focusKey,
                Tags: item.Tags,
                ParentIds: item.ParentIds,
                ChildIds: item.ChildIds,
                CreatedAt: item.CreatedAt,
                UpdatedAt: item.UpdatedAt,
                DurationMs: 0);
        }
        catch (JsonException ex)
        {
            // Logged as a warning and treated as a miss, so the scan in HandleAsync moves on to
            // the next focus key.
            _logger.LogWarning(ex, "Failed to parse focus {FocusKey}", focusKey);
            return null;
        }
    }
}
