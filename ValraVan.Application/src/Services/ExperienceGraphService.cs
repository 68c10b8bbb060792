using System.Runtime.CompilerServices;
using System.Text.Json;
using ValraVan.Application.Abstractions;
using ValraVan.Domain.Aggregates;
using ValraVan.Domain.Entities;
using ValraVan.Domain.Repositories;
using ValraVan.Domain.ValueObjects;
using ValraVan.Application.Interfaces;

namespace ValraVan.Application.Services;

using ValraVan.AI.Embeddings;
using ValraVan.Storage.Abstractions;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Text.RegularExpressions;
using ValraVan.Application.Abstractions.Semantic;
using ValraVan.SharedKernel;

/// <summary>
/// Service that manages the experience graph (linked list structure).
/// Computes hard and soft links between experiences for graph traversal.
/// </summary>
public partial class ExperienceGraphService : IExperienceGraphService
{
    private readonly IExperienceRepository _experienceRepository;
    private readonly IVectorStore _vectorStore;
    private readonly IEmbeddingService _embeddingService;
    private readonly IGraphStore _graphStore;
    private readonly ILogger<ExperienceGraphService> _logger;
    private readonly ISemanticTuningConfigLoader? _tuningLoader;

    // Pre-compiled regex patterns for tag extraction
    private static readonly TimeSpan s_regexTimeout = TimeSpan.FromSeconds(1);
    private static readonly Regex s_filePattern = new(
        @"[\w\-/\\]+\.(cs|ts|js|py|json|yaml|yml|md|txt)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled,
        s_regexTimeout);
    private static readonly Regex s_errorPattern = new(
        @"(Exception|Error|Failed|Failure):\s*(\w+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled,
        s_regexTimeout);
    private static readonly string[] s_techTerms =
    [
        "api", "database", "auth", "authentication", "authorization",
        "jwt", "oauth", "redis", "postgres", "mongodb", "kafka", "rabbitmq",
        "docker", "kubernetes", "async", "sync", "cache", "queue", "event",
        "command", "query", "saga", "bug", "fix", "refactor", "feature",
        "test", "deploy", "config", "security"
    ];

    // Run/ingest metadata tags (source:finops, urgency:critical, event-source:sharepoint,
    // event-type:worker_path_observed) are shared by many observations, so they would
    // tag-match whole source families. These prefixes never enter the discriminative-tag
    // set or count toward a link's denominator.
    private static readonly string[] s_nonDiscriminativeTagPrefixes = ["source:", "urgency:", "event-source:", "event-type:"];

    // Static counter for rotating fallback page selection (thread-safe)
    private static int _recomputationFallbackPage = 0;

    // Static counter for rotating tag-extraction page selection (thread-safe)
    private static int _tagExtractionPage = 0;
    
    // Well-known tag values
    private const string TagWorkerCreatedBy = "tag-worker";

    public ExperienceGraphService(
        IExperienceRepository experienceRepository,
        IVectorStore vectorStore,
        IEmbeddingService embeddingService,
        IGraphStore graphStore,
        ILogger<ExperienceGraphService> logger,
        ISemanticTuningConfigLoader? tuningLoader = null)
    {
        _experienceRepository = experienceRepository;
        _vectorStore = vectorStore;
        _embeddingService = embeddingService;
        _graphStore = graphStore;
        _logger = logger;
        _tuningLoader = tuningLoader;
    }

    /// <summary>
    /// Effective tuning (env-overridable semantic tuning). Re-read per operation;
    /// falls back to documented defaults when no loader is registered.
    /// </summary>
    private async Task<SemanticTuningConfig> TuningAsync(CancellationToken ct) =>
        _tuningLoader is null ? new SemanticTuningConfig() : await _tuningLoader.GetAsync(ct).ConfigureAwait(false);

    #region Hard Links (User-defined)

    public async Task<ExperienceGraphLink> CreateHardLinkAsync(
        string sourceId,
        string targetId,
        string relationship,
        bool bidirectional = true,
        string? reason = null,
        string createdBy = "system",
        CancellationToken cancellationToken = default)
    {
        var link = new ExperienceGraphLink
        {
            Id = Guid.NewGuid().ToString(),
            SourceId = sourceId,
            TargetId = targetId,
            LinkType = GraphLinkType.Hard,
            Relationship = relationship,
            Confidence = 1.0, // Hard links have maximum confidence
            Bidirectional = bidirectional,
            Reason = reason,
            CreatedBy = createdBy
        };

        // Store the link
        await StoreLinkAsync(link, cancellationToken).ConfigureAwait(false);

        _logger.LogInformation(
            "Created hard link: {SourceId} --[{Relationship}]--> {TargetId}",
            sourceId, relationship, targetId);

        return link;
    }

    public async Task<ExperienceGraphNode> GetGraphNodeAsync(
        string experienceId,
        CancellationToken cancellationToken = default)
    {
        var nodeJson = await _graphStore.GetNodeJsonAsync(experienceId, cancellationToken);
        
        // Returns an unsaved placeholder flagged for recomputation. Callers that store it create
        // the node as a side effect.
        if (string.IsNullOrEmpty(nodeJson))
        {
            // Create new node if it doesn't exist
            var experience = await _experienceRepository.GetByIdAsync(experienceId, cancellationToken);
            return new ExperienceGraphNode
            {
                ExperienceId = experienceId,
                Title = experience?.Title,
                Category = experience?.Category,
                Tags = experience?.Tags ?? [],
                NeedsRecomputation = true
            };
        }

        var json = JsonSerializer.Deserialize<ExperienceGraphNode>(nodeJson, SafeJson.CamelCase);
        // JSON that deserializes to null yields an empty node that is not flagged for
        // recomputation.
        return json ?? new ExperienceGraphNode { ExperienceId = experienceId };
    }

    public async Task<List<ExperienceGraphNode>> TraverseGraphAsync(
        string experienceId,
        int maxHops = 2,
        int limit = 50,
        GraphLinkType? minLinkType = null,
        CancellationToken cancellationToken = default)
    {
        // Tuning (env-overridable)
        var tuning = await TuningAsync(cancellationToken).ConfigureAwait(false);

        var visited = new HashSet<string>();
        var result = new List<ExperienceGraphNode>();
        var queue = new Queue<(string id, int hop)>();

        // Start traversal
        queue.Enqueue((experienceId, 0));
        visited.Add(experienceId);

        while (queue.Count > 0 && result.Count < limit)
        {
            var (currentId, hop) = queue.Dequeue();
            
            // Defensive only: nodes are enqueued only while hop < maxHops, so a dequeued hop never
            // exceeds maxHops.
            if (hop > maxHops) continue;

            var node = await GetGraphNodeAsync(currentId, cancellationToken);
            result.Add(node);

            // Add linked experiences to queue
            if (hop < maxHops)
            {
                // Outgoing links (excluding disabled tiers)
                foreach (var link in node.OutgoingLinks)
                {
                    // This relies on the GraphLinkType ordering: a larger value is treated as a
                    // weaker tier, so minLinkType keeps that tier and every tier stronger than it.
                    if (minLinkType.HasValue && link.LinkType > minLinkType.Value) continue;
                    if (!IsLinkTypeEnabled(link.LinkType, tuning)) continue;
                    
                    // Ids are marked visited when enqueued, not when dequeued, so a node reachable
                    // by several paths is queued only once, at its shortest hop.
                    if (!visited.Contains(link.TargetId))
                    {
                        visited.Add(link.TargetId);
                        queue.Enqueue((link.TargetId, hop + 1));
                    }
                }

                // Incoming bidirectional links
                foreach (var link in node.IncomingLinks.Where(l => l.Bidirectional))
                {
                    if (minLinkType.HasValue && link.LinkType > minLinkType.Value) continue;
                    if (!IsLinkTypeEnabled(link.LinkType, tuning)) continue;
                    
                    if (!visited.Contains(link.SourceId))
                    {
                        visited.Add(link.SourceId);
                        queue.Enqueue((link.SourceId, hop + 1));
                    }
                }
            }
        }

        return result;
    }

    private static bool IsLinkTypeEnabled(GraphLinkType type, SemanticTuningConfig tuning)
    {
        // Link types not listed here are always included in traversal.
        return type switch
        {
            GraphLinkType.Hard => tuning.IncludeHardLinks,
            GraphLinkType.Strong => tuning.IncludeStrongLinks,
            GraphLinkType.Soft => tuning.IncludeSoftLinks,
            _ => true
        };
    }

    public async Task RemoveLinkAsync(string linkId, CancellationToken cancellationToken = default)
    {
        // The link document names both endpoints, so it is read before it is deleted and the
        // nodes' pointers to it are dropped after.
        var linkJson = await _graphStore.GetLinkJsonAsync(linkId, cancellationToken).ConfigureAwait(false);
        await _graphStore.DeleteLinkAsync(linkId, cancellationToken).ConfigureAwait(false);
        var link = string.IsNullOrEmpty(linkJson) ? null : JsonSerializer.Deserialize<ExperienceGraphLink>(linkJson, SafeJson.CamelCase);
        if (link is not null)
        {
            var source = await GetGraphNodeAsync(link.SourceId, cancellationToken).ConfigureAwait(false);
            var keptOutgoing = source.OutgoingLinks.Where(l => l.Id != linkId).ToList();
            if (keptOutgoing.Count != source.OutgoingLinks.Count)
                await StoreNodeAsync(source with { OutgoingLinks = keptOutgoing }, cancellationToken).ConfigureAwait(false);

            var target = await GetGraphNodeAsync(link.TargetId, cancellationToken).ConfigureAwait(false);
            var keptIncoming = target.IncomingLinks.Where(l => l.Id != linkId).ToList();
            if (keptIncoming.Count != target.IncomingLinks.Count)
                await StoreNodeAsync(target with { IncomingLinks = keptIncoming }, cancellationToken).ConfigureAwait(false);
        }
        _logger.LogInformation("Removed link: {LinkId}", linkId);
    }
    #endregion

    #region Soft Links (Computed from embeddings)

    public async Task<List<ExperienceGraphLink>> ComputeSoftLinksAsync(
        string experienceId,
        int topK = 20,
        double maxDistance = 0.35,
        CancellationToken cancellationToken = default)
    {
        // Get the experience
        var experience = await _experienceRepository.GetByIdAsync(experienceId, cancellationToken).ConfigureAwait(false);
        if (experience == null)
        {
            return new List<ExperienceGraphLink>();
        }

        // Get the embedding - either from stored embedding ID or generate new one
        float[] embedding;
        
        // Try to get stored embedding first
        if (!string.IsNullOrEmpty(experience.EmbeddingId))
        {
            var vectorRecord = await _vectorStore.GetAsync("experiences", experience.EmbeddingId, cancellationToken).ConfigureAwait(false);
            if (vectorRecord?.Vector is { Length: > 0 })
            {
                embedding = vectorRecord.Vector;
            }
            else
            {
                // Generate embedding from experience content if stored embedding not found
                var content = $"{experience.Title} {experience.Problem} {experience.Solution}";
                embedding = await _embeddingService.GenerateEmbeddingAsync(content, cancellationToken).ConfigureAwait(false);
            }
        }
        else
        {
            // Generate embedding from experience content
            var content = $"{experience.Title} {experience.Problem} {experience.Solution}";
            embedding = await _embeddingService.GenerateEmbeddingAsync(content, cancellationToken).ConfigureAwait(false);
        }

        // Clear existing soft links for this experience
        await ClearComputedLinksForAsync(experienceId, GraphLinkType.Soft, ct: cancellationToken).ConfigureAwait(false);

        // Search for similar experiences
        var similar = await _vectorStore.SearchAsync(
            "experiences",
            embedding,
            limit: topK + 1, // +1 to exclude self
            scoreThreshold: 0.0,
            cancellationToken: cancellationToken).ConfigureAwait(false);

        // Collect the strongest candidate per target (deduplicate same-experience
        // chunk hits up-front: chunk ids are "{experienceId}:chunk:{n}").
        // If multiple chunks of a target match this query, this avoids creating
        // duplicate soft links (3 chunks -> 3 links per target).
        var bestByTarget = new Dictionary<string, (double Distance, double Score)>(StringComparer.Ordinal);
        foreach (var result in similar)
        {
            // Skips the source itself and its own chunks. Chunk ids have the form
            // "{experienceId}:chunk:{n}", so the prefix check with the trailing colon catches
            // every chunk of this experience without also matching another id that merely starts
            // with the same characters.
            if (result.Id == experienceId || result.Id.StartsWith($"{experienceId}:", StringComparison.Ordinal))
            {
                continue;
            }

            // Treats the store score as a similarity, so distance is its complement. For example,
            // a score of 0.80 gives a distance of 0.20, which passes the default maxDistance of
            // 0.35.
            var distance = 1.0 - result.Score;
            if (distance > maxDistance)
            {
                continue;
            }

            // Folds chunk hits back onto their parent experience id. An unchunked id has no colon,
            // so Split returns it unchanged.
            var targetId = result.Id.Split(':')[0];
            // Catches a chunk id whose parent is the source but which the prefix test above did
            // not match.
            if (targetId == experienceId)
            {
                continue;
            }

            // Keeps only the closest chunk per target, so several matching chunks of one
            // experience yield a single link.
            if (!bestByTarget.TryGetValue(targetId, out var best) || distance < best.Distance)
            {
                bestByTarget[targetId] = (distance, result.Score);
            }
        }

        // Tuning-driven soft-link scoring (env-overridable).
        var tuning = await TuningAsync(cancellationToken).ConfigureAwait(false);
        var useTagBoost = tuning.SoftLinkTagAffinityBoost > 0;

        // Recency decay needs each candidate's CreatedAtUtc and tag affinity needs its
        // tags. Skip loading the candidates when both features are off.
        var useRecency = tuning.SoftLinkRecencyDecayDays > 0;
        HashSet<string>? sourceTags = useTagBoost
            ? new HashSet<string>(experience.Tags, StringComparer.OrdinalIgnoreCase)
            : null;
        // Loads candidate experiences only when recency or tag boost needs them. With both off,
        // the empty dictionary makes both adjustments below no-ops.
        var candidates = (useTagBoost || useRecency) && bestByTarget.Count > 0
            ? (await _experienceRepository.FindByIdsAsync(bestByTarget.Keys.ToList(), cancellationToken)
                .ConfigureAwait(false)).ToDictionary(e => e.Id)
            : new Dictionary<string, Experience>();

        var links = new List<ExperienceGraphLink>(bestByTarget.Count);
        foreach (var (targetId, (distance, _)) in bestByTarget)
        {
            // Raw similarity in [0..1] (distance is capped at maxDistance above, so the
            // score cannot go negative).
            var confidence = tuning.SoftLinkConfidenceBase
                             + tuning.SoftLinkConfidenceRange * (1.0 - distance / maxDistance);

            // Recency decay: older neighbors decay. 0 = disabled (default —
            // ValraVan memories do not age).
            if (useRecency && candidates.TryGetValue(targetId, out var target))
            {
                // Clamps to zero so a CreatedAtUtc in the future cannot grow the factor above 1.
                // For example, with a 30-day decay, a 30-day-old neighbor is scaled by e^-1 ≈
                // 0.37.
                var ageDays = Math.Max(0, (DateTime.UtcNow - target.CreatedAtUtc).TotalDays);
                confidence *= Math.Exp(-ageDays / tuning.SoftLinkRecencyDecayDays);
            }

            // Tag affinity boost when the neighbor shares any tag with the source.
            if (sourceTags != null && candidates.TryGetValue(targetId, out var candidate)
                && candidate.Tags.Any(sourceTags.Contains))
            {
                confidence += tuning.SoftLinkTagAffinityBoost;
            }

            // The tag boost can push confidence above 1, and a negative base or decay can push it
            // below 0, so the value is clamped before rounding.
            confidence = Math.Clamp(confidence, 0.0, 1.0);

            links.Add(new ExperienceGraphLink
            {
                Id = Guid.NewGuid().ToString(),
                SourceId = experienceId,
                TargetId = targetId,
                LinkType = GraphLinkType.Soft,
                Relationship = "similar",
                Confidence = Math.Round(confidence, 3),
                Distance = Math.Round(distance, 4),
                CreatedBy = "distance-worker"
            });
        }

        // Optional per-node cap: keep only the N strongest links by confidence
        // (0 = store all candidates).
        if (tuning.SoftLinkMaxPerNode > 0 && links.Count > tuning.SoftLinkMaxPerNode)
        {
            // Ordering by confidence rather than distance means the recency and tag adjustments
            // also decide which links survive the cap.
            links = links
                .OrderByDescending(l => l.Confidence)
                .Take(tuning.SoftLinkMaxPerNode)
                .ToList();
        }

        // Store links
        await StoreLinksAsync(links, experienceId, cancellationToken).ConfigureAwait(false);

        _logger.LogDebug(
            "Computed {Count} soft links for experience {ExperienceId}", 
            links.Count, experienceId);

        return links;
    }

    public async Task<int> ComputeAllSoftLinksAsync(
        int batchSize = 50,
        double maxDistance = 0.35,
        CancellationToken cancellationToken = default)
    {
        // Get experiences that need recomputation
        var experienceIds = await GetExperiencesNeedingRecomputationAsync(batchSize, cancellationToken)
            .ConfigureAwait(false);
        
        int processed = 0;

        foreach (var id in experienceIds)
        {
            if (cancellationToken.IsCancellationRequested) break;

            try
            {
                // topK is left at its default of 20, so only maxDistance flows through from the
                // batch call.
                await ComputeSoftLinksAsync(id, maxDistance: maxDistance, cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
                processed++;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to compute soft links for {ExperienceId}", id);
            }
        }

        // Optional post-pass: reciprocal selection. Soft links are per-source top-K,
        // so A's top-K can include B while B's top-K excludes A. With
        // SoftLinkMutualSelectionOnly=true, storage keeps only the A→B where
        // A↔B is mutual.
        var tuning = await TuningAsync(cancellationToken).ConfigureAwait(false);
        // Runs only after every experience in the batch has been recomputed, so both directions of
        // a pair in this batch reflect the new links before the reciprocity check.
        if (tuning.SoftLinkMutualSelectionOnly && !cancellationToken.IsCancellationRequested && experienceIds.Count > 0)
        {
            try
            {
                var pruned = await PruneAsymmetricSoftLinksAsync(experienceIds, cancellationToken)
                    .ConfigureAwait(false);
                _logger.LogInformation(
                    "Soft-link mutual selection: pruned {Pruned} one-way links across {Count} experiences",
                    pruned, experienceIds.Count);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Mutual-link prune pass failed (non-fatal)");
            }
        }

        return processed;
    }

    /// <summary>
    /// Removes one-way soft links: a soft link A→B survives only when B→A
    /// also exists. Operates on the set of experiences just recomputed by
    /// ComputeAllSoftLinksAsync and touches both edge endpoints of every removal.
    /// </summary>
    private async Task<int> PruneAsymmetricSoftLinksAsync(
        List<string> experienceIds,
        CancellationToken ct)
    {
        var nodes = new Dictionary<string, ExperienceGraphNode>(experienceIds.Count, StringComparer.Ordinal);
        foreach (var id in experienceIds)
        {
            if (ct.IsCancellationRequested) break;
            nodes[id] = await GetGraphNodeAsync(id, ct).ConfigureAwait(false);
        }

        // Reciprocity is judged only among nodes loaded in this batch. A soft link whose target is
        // outside the batch has no entry here and is treated as one-way, so it gets removed.
        var targetsByNode = nodes.ToDictionary(
            kvp => kvp.Key,
            kvp => kvp.Value.OutgoingLinks
                .Where(l => l.LinkType == GraphLinkType.Soft)
                .Select(l => l.TargetId)
                .ToHashSet(StringComparer.Ordinal),
            StringComparer.Ordinal);

        var asymmetricLinkIds = new HashSet<string>(StringComparer.Ordinal);
        var dirtyNodes = new HashSet<string>(StringComparer.Ordinal);

        foreach (var (sourceId, node) in nodes)
        {
            if (ct.IsCancellationRequested) break;

            var keptOutgoing = new List<ExperienceGraphLink>(node.OutgoingLinks.Count);
            foreach (var link in node.OutgoingLinks)
            {
                if (link.LinkType != GraphLinkType.Soft)
                {
                    keptOutgoing.Add(link);
                    continue;
                }

                var mutual = targetsByNode.TryGetValue(link.TargetId, out var reciprocal)
                             && reciprocal.Contains(sourceId);
                if (mutual)
                {
                    keptOutgoing.Add(link);
                }
                else
                {
                    asymmetricLinkIds.Add(link.Id);
                    dirtyNodes.Add(sourceId);
                    dirtyNodes.Add(link.TargetId);
                }
            }

            // Node records are immutable copies, so the pruned node replaces the map entry. The
            // incoming pass below then starts from the already-trimmed version.
            if (keptOutgoing.Count != node.OutgoingLinks.Count)
            {
                nodes[sourceId] = node with { OutgoingLinks = keptOutgoing };
            }
        }

        // Drop counterparts on the kept target (incoming side only — its outgoing edge already did its own check)
        foreach (var (id, node) in nodes.ToList())
        {
            // Incoming soft links are matched by link id against the removed set, which also
            // strips the reverse pointer on targets that are in the batch.
            var keptIncoming = node.IncomingLinks
                .Where(l => l.LinkType != GraphLinkType.Soft || !asymmetricLinkIds.Contains(l.Id))
                .ToList();
            if (keptIncoming.Count != node.IncomingLinks.Count)
            {
                nodes[id] = node with { IncomingLinks = keptIncoming };
                dirtyNodes.Add(id);
            }
        }

        foreach (var linkId in asymmetricLinkIds)
        {
            if (ct.IsCancellationRequested) break;
            await _graphStore.DeleteLinkAsync(linkId, ct).ConfigureAwait(false);
        }

        foreach (var nodeId in dirtyNodes)
        {
            if (ct.IsCancellationRequested) break;
            // Dirty targets outside the batch were never loaded, so their incoming pointers are
            // left as they are.
            if (nodes.TryGetValue(nodeId, out var node))
            {
                await StoreNodeAsync(node, ct).ConfigureAwait(false);
            }
        }

        return asymmetricLinkIds.Count;
    }
    #endregion

    #region Strong Links (Tag-based)

    /// <summary>
    /// True when the tag is discriminative enough to justify indexing it as a strong-link
    /// tag. Provenance/run metadata (source:*, urgency:*, event-source:*, event-type:*) is
    /// excluded because it is shared by many observations. ComputeStrongLinksAsync also
    /// skips tags whose posting list is near-universal.
    /// </summary>
    private static bool IsDiscriminativeTag(string tag) =>
        !s_nonDiscriminativeTagPrefixes.Any(p => tag.StartsWith(p, StringComparison.OrdinalIgnoreCase));

    public async Task<List<ExperienceGraphLink>> ComputeStrongLinksAsync(
        string experienceId,
        double minTagOverlap = 0.3,
        CancellationToken cancellationToken = default)
    {
        // Get the experience
        var experience = await _experienceRepository.GetByIdAsync(experienceId, cancellationToken).ConfigureAwait(false);
        if (experience == null)
        {
            return new List<ExperienceGraphLink>();
        }

        // Clear existing strong links
        await ClearComputedLinksForAsync(experienceId, GraphLinkType.Strong, TagWorkerCreatedBy, cancellationToken).ConfigureAwait(false);

        // Find experiences with shared tags
        var sourceTags = new HashSet<string>(
            experience.Tags.Where(IsDiscriminativeTag),
            StringComparer.OrdinalIgnoreCase);
        // Returns before storing, so a node with no discriminative tags keeps its
        // NeedsRecomputation flag. The old strong links have already been cleared by this point.
        if (sourceTags.Count == 0)
        {
            return new List<ExperienceGraphLink>();
        }

        // Tuning (env-overridable)
        var tuning = await TuningAsync(cancellationToken).ConfigureAwait(false);
        // Clamped so at least 1% of experiences can share a tag. A configured 0 would otherwise
        // reject every tag.
        var maxDfFraction = Math.Clamp(tuning.StrongLinkMaxTagDocumentFrequency, 0.01, 1.0);
        var totalExperiences = await _experienceRepository.CountAsync(cancellationToken).ConfigureAwait(false);
        // For example, with 1000 experiences and a fraction of 0.05, a tag held by more than 50
        // experiences is skipped as too common.
        var maxIdsPerTag = totalExperiences * maxDfFraction;

        // Accumulate the shared tags per candidate in one inverted-index pass per tag,
        // skipping near-universal tags.
        var candidateTagCounts = new Dictionary<string, List<string>>();
        foreach (var tag in sourceTags)
        {
            var ids = await _graphStore.GetExperienceIdsByTagAsync(tag, cancellationToken)
                .ConfigureAwait(false);
            // When the count is 0, the frequency gate is bypassed instead of rejecting every tag.
            if (totalExperiences > 0 && ids.Count > maxIdsPerTag)
            {
                _logger.LogDebug(
                    "Skipping non-discriminative tag {Tag} for {ExperienceId}: df {Df}/{Total} exceeds {MaxFraction:P0}",
                    tag, experienceId, ids.Count, totalExperiences, maxDfFraction);
                continue;
            }

            foreach (var otherId in ids)
            {
                if (otherId == experienceId) continue;
                // The list holds the shared tags rather than a count. Its length is the
                // intersection size, and the tags themselves become the link's SharedTags.
                if (!candidateTagCounts.TryGetValue(otherId, out var sharedTags))
                {
                    sharedTags = new List<string>();
                    candidateTagCounts[otherId] = sharedTags;
                }

                sharedTags.Add(tag);
            }
        }

        // One batch load for all candidates.
        var links = new List<ExperienceGraphLink>();
        var candidateIds = candidateTagCounts.Keys.ToList();
        var candidates = candidateIds.Count > 0
            ? (await _experienceRepository.FindByIdsAsync(candidateIds, cancellationToken)
                .ConfigureAwait(false)).ToDictionary(e => e.Id)
            : new Dictionary<string, Experience>();

        foreach (var (candidateId, sharedTags) in candidateTagCounts)
        {
            if (!candidates.TryGetValue(candidateId, out var otherExp)) continue;

            // Jaccard on the DISCRIMINATIVE tag sets of both sides so provenance
            // tags (source:finops, urgency:*) can never satisfy the overlap gate.
            // When no discriminative tags remain the link is rejected (not divided
            // by zero) — shared provenance alone does not imply a relationship.
            var otherTags = otherExp.Tags.Where(IsDiscriminativeTag).ToList();
            // Prevents a zero union: a candidate with no discriminative tags is never linked.
            if (otherTags.Count == 0) continue;

            var intersection = sharedTags.Count;
            // Jaccard union. This assumes the candidate's discriminative tags contain each shared
            // tag exactly once. For example, 3 source tags, 4 other tags and 2 shared give 2 / 5 =
            // 0.4, which passes the default 0.3.
            var union = sourceTags.Count + otherTags.Count - intersection;
            var overlap = (double)intersection / union;
            if (overlap >= minTagOverlap)
            {
                var confidence = tuning.StrongLinkConfidenceBase + tuning.StrongLinkConfidenceRange * overlap;
                var link = new ExperienceGraphLink
                {
                    Id = Guid.NewGuid().ToString(),
                    SourceId = experienceId,
                    TargetId = candidateId,
                    LinkType = GraphLinkType.Strong,
                    Relationship = "tag_overlap",
                    Confidence = Math.Round(confidence, 3),
                    SharedTags = sharedTags,
                    CreatedBy = TagWorkerCreatedBy,
                    Reason = "Shared tags: " + string.Join(", ", sharedTags)
                };

                links.Add(link);
            }
        }

        // Store links
        await StoreLinksAsync(links, experienceId, cancellationToken).ConfigureAwait(false);

        _logger.LogDebug(
            "Computed {Count} strong links for experience {ExperienceId}", 
            links.Count, experienceId);

        return links;
    }

    public async Task<int> ComputeAllStrongLinksAsync(
        int batchSize = 50,
        CancellationToken cancellationToken = default)
    {
        // Get experiences that need recomputation
        var experienceIds = await GetExperiencesNeedingRecomputationAsync(batchSize, cancellationToken)
            .ConfigureAwait(false);
        
        int processed = 0;
        var tuning = await TuningAsync(cancellationToken).ConfigureAwait(false);

        foreach (var id in experienceIds)
        {
            if (cancellationToken.IsCancellationRequested) break;

            try
            {
                await ComputeStrongLinksAsync(id, tuning.StrongLinkMinTagOverlap, cancellationToken)
                    .ConfigureAwait(false);
                processed++;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to compute strong links for {ExperienceId}", id);
            }
        }

        return processed;
    }
    #endregion

    #region Tag Extraction

    public async Task<List<string>> ExtractTagsAsync(
        string experienceId,
        CancellationToken cancellationToken = default)
    {
        var experience = await _experienceRepository.GetByIdAsync(experienceId, cancellationToken).ConfigureAwait(false);
        if (experience == null)
        {
            return new List<string>();
        }

        var content = $"{experience.Title} {experience.Problem} {experience.Solution} {experience.Outcome}";
        var extractedTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Extract file names
        foreach (Match match in s_filePattern.Matches(content))
        {
            // Keeps only the bare file name, so "src/Foo.cs" and "Foo.cs" collapse to the tag
            // "foo".
            var fileName = Path.GetFileNameWithoutExtension(match.Value);
            extractedTags.Add(fileName.ToLowerInvariant());
        }

        // Extract error types
        foreach (Match match in s_errorPattern.Matches(content))
        {
            // Group 2 is the word after the "Exception:", "Error:", "Failed:" or "Failure:" label,
            // not the label itself.
            extractedTags.Add(match.Groups[2].Value.ToLowerInvariant());
        }

        // Extract common technical terms
        foreach (var term in s_techTerms)
        {
            // This is a substring test, so "sync" also matches inside "async", and "event" inside
            // "events".
            if (content.Contains(term, StringComparison.OrdinalIgnoreCase))
            {
                extractedTags.Add(term);
            }
        }

        // Combine with existing tags
        var allTags = experience.Tags.Union(extractedTags, StringComparer.OrdinalIgnoreCase).ToList();

        // Update inverted tag index when tags change
        var oldTags = await _graphStore.GetIndexedTagsAsync(experienceId, cancellationToken).ConfigureAwait(false);
        // Diffs against the last indexed set, so tags removed from the experience also leave the
        // inverted index. The index is updated before the stored tag set is replaced.
        await _graphStore.UpdateTagIndexAsync(experienceId, oldTags, allTags, cancellationToken).ConfigureAwait(false);
        await _graphStore.SetIndexedTagsAsync(experienceId, allTags, cancellationToken).ConfigureAwait(false);

        _logger.LogDebug(
            "Extracted {Count} tags for experience {ExperienceId}: {Tags}",
            extractedTags.Count, experienceId, string.Join(", ", extractedTags));

        return allTags;
    }

    public async Task<int> ExtractAllTagsAsync(
        int batchSize = 50,
        CancellationToken cancellationToken = default)
    {
        // Advances a shared page on each call so repeated runs cover later experiences,
        // wrapping back to page 1 after the last page.
        var page = Interlocked.Increment(ref _tagExtractionPage);
        var experiences = await _experienceRepository.GetPagedAsync(page, batchSize, cancellationToken)
            .ConfigureAwait(false);
        if (!experiences.Items.Any() && page > 1)
        {
            Interlocked.Exchange(ref _tagExtractionPage, 1);
            experiences = await _experienceRepository.GetPagedAsync(1, batchSize, cancellationToken)
                .ConfigureAwait(false);
        }
        
        int processed = 0;

        foreach (var experience in experiences.Items)
        {
            if (cancellationToken.IsCancellationRequested) break;

            try
            {
                await ExtractTagsAsync(experience.Id, cancellationToken).ConfigureAwait(false);
                processed++;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to extract tags for {ExperienceId}", experience.Id);
            }
        }

        return processed;
    }
    #endregion

    #region Statistics & Queries

    public async Task<GraphStatistics> GetStatisticsAsync(CancellationToken cancellationToken = default)
    {
        // Start the link counts and the other queries in parallel.
        var experienceCountTask = _experienceRepository.CountAsync(cancellationToken);
        var linkCountsTask = _graphStore.GetLinkCountsAsync(cancellationToken);
        var recomputeCountTask = _graphStore.GetRecomputeQueueLengthAsync(cancellationToken);
        var lastRunTask = _graphStore.GetLastComputationRunAsync(cancellationToken);

        await Task.WhenAll(experienceCountTask, linkCountsTask, recomputeCountTask, lastRunTask).ConfigureAwait(false);

        // The cast assumes the experience count fits in an int.
        var experienceCount = (int)await experienceCountTask.ConfigureAwait(false);
        var (hard, strong, soft) = await linkCountsTask.ConfigureAwait(false);
        var recomputeCount = await recomputeCountTask.ConfigureAwait(false);
        var lastRun = await lastRunTask.ConfigureAwait(false);

        // Fallback to an explicit scan when all counters read zero or a counter has
        // drifted negative. Observability-only, not a hot path.
        if ((hard == 0L && strong == 0L && soft == 0L) || hard < 0L || strong < 0L || soft < 0L)
        {
            (hard, strong, soft) = await RebuildLinkCountersFromScanAsync(cancellationToken).ConfigureAwait(false);
        }

        // Guards against a rebuild that still returns negatives before the values are cast and
        // summed.
        hard = Math.Max(0L, hard);
        strong = Math.Max(0L, strong);
        soft = Math.Max(0L, soft);
        var totalLinks = hard + strong + soft;
        return new GraphStatistics
        {
            TotalExperiences = experienceCount,
            TotalLinks = (int)totalLinks,
            HardLinks = (int)hard,
            StrongLinks = (int)strong,
            SoftLinks = (int)soft,
            ExperiencesNeedingRecomputation = (int)recomputeCount,
            LastComputationRun = lastRun,
            AverageLinksPerExperience = experienceCount > 0 ? (double)totalLinks / experienceCount : 0
        };
    }

    /// <summary>
    /// Recounts the stored links by type with a full scan and writes the totals back as the
    /// counters. Values that do not parse as a link are not counted.
    /// </summary>
    private async Task<(long Hard, long Strong, long Soft)> RebuildLinkCountersFromScanAsync(CancellationToken ct)
    {
        long hard = 0, strong = 0, soft = 0;
        await foreach (var json in _graphStore.ScanLinkValuesAsync(ct).ConfigureAwait(false))
        {
            ExperienceGraphLink? link;
            try
            {
                link = JsonSerializer.Deserialize<ExperienceGraphLink>(json, SafeJson.CamelCase);
            }
            catch (JsonException)
            {
                continue;
            }

            switch (link?.LinkType)
            {
                case GraphLinkType.Hard: hard++; break;
                case GraphLinkType.Strong: strong++; break;
                case GraphLinkType.Soft: soft++; break;
            }
        }

        await _graphStore.SetLinkCountsAsync(hard, strong, soft, ct).ConfigureAwait(false);
        return (hard, strong, soft);
    }

    public async Task RecordComputationRunAsync(CancellationToken cancellationToken = default)
    {
        await _graphStore.SetLastComputationRunAsync(DateTime.UtcNow, cancellationToken).ConfigureAwait(false);
    }

    public async Task<long> GetRecomputeQueueLengthAsync(CancellationToken cancellationToken = default)
    {
        return await _graphStore.GetRecomputeQueueLengthAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<long> GetExperienceCountAsync(CancellationToken cancellationToken = default)
    {
        return await _experienceRepository.CountAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<List<string>> GetExperiencesNeedingRecomputationAsync(
        int limit = 100,
        CancellationToken cancellationToken = default)
    {
        // First get from recompute queue
        var result = await _graphStore.GetRecomputeQueueAsync(limit, cancellationToken).ConfigureAwait(false);
        
        // If queue doesn't have enough, find others that haven't been computed
        if (result.Count < limit)
        {
            var remaining = limit - result.Count;
            // Advances the shared page on each call, so successive fallback scans cover different
            // pages. Interlocked keeps concurrent callers from reading the same page number.
            var page = Interlocked.Increment(ref _recomputationFallbackPage);

            var experiences = await _experienceRepository.GetPagedAsync(page, remaining, cancellationToken)
                .ConfigureAwait(false);
            
            // Bounded wrap-around (single page-1 reset); NeedsRecomputation
            // lives in the per-node graph cache (IGraphStore).
            if (!experiences.Items.Any() && page > 1)
            {
                Interlocked.Exchange(ref _recomputationFallbackPage, 1);
                page = 1;
                experiences = await _experienceRepository.GetPagedAsync(page, remaining, cancellationToken)
                    .ConfigureAwait(false);
            }

            foreach (var exp in experiences.Items)
            {
                // Avoids duplicating ids already taken from the queue. The lookup is linear in the
                // result size.
                if (!result.Contains(exp.Id))
                {
                    var node = await GetGraphNodeAsync(exp.Id, cancellationToken).ConfigureAwait(false);
                    if (node.NeedsRecomputation)
                    {
                        result.Add(exp.Id);
                    }
                }
            }
        }

        return result;
    }

    public async Task MarkForRecomputationAsync(string experienceId, CancellationToken cancellationToken = default)
    {
        // Enqueues first and also sets the node flag, so both the queue and the fallback page scan
        // can pick up the experience.
        await _graphStore.EnqueueForRecomputationAsync(experienceId, cancellationToken).ConfigureAwait(false);
        
        var node = await GetGraphNodeAsync(experienceId, cancellationToken).ConfigureAwait(false);
        node = node with { NeedsRecomputation = true };
        await StoreNodeAsync(node, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Clears the computed outgoing links of the target tier (soft/strong) for one
    /// experience before recomputation, so stale edges do not survive.
    /// Also strips the cleared links from the counterpart nodes' IncomingLinks.
    ///
    /// createdBy scoping: when given, only links written by that creator are cleared
    /// and other links of the tier are left untouched.
    /// </summary>
    private async Task ClearComputedLinksForAsync(
        string experienceId,
        GraphLinkType linkType,
        string? createdBy = null,
        CancellationToken ct = default)
    {
        var node = await GetGraphNodeAsync(experienceId, ct).ConfigureAwait(false);

        // The same predicate is applied again below to rebuild the node. Keep the two in step, or
        // deleted links would linger on the node, or surviving links would be dropped.
        var staleOutgoing = node.OutgoingLinks
            .Where(l => l.LinkType == linkType
                        && (createdBy is null || l.CreatedBy == createdBy))
            .ToList();

        // When nothing matches, the node is not rewritten.
        if (staleOutgoing.Count == 0) return;

        // Capture the counterpart ids BEFORE deleting the link documents so the
        // reverse pointers can be updated even when the link doc is already gone.
        var targetIds = staleOutgoing.Select(l => l.TargetId).Distinct(StringComparer.Ordinal).ToList();
        var staleLinkIds = staleOutgoing.Select(l => l.Id).ToHashSet(StringComparer.Ordinal);

        foreach (var link in staleOutgoing)
        {
            // Returning here leaves some link documents deleted while the node still lists them.
            // The next recomputation clears them again.
            if (ct.IsCancellationRequested) return;
            await _graphStore.DeleteLinkAsync(link.Id, ct).ConfigureAwait(false);
        }

        // Own node: drop the tier's outgoing links
        var cleanedNode = node with
        {
            OutgoingLinks = node.OutgoingLinks
                .Where(l => !(l.LinkType == linkType
                              && (createdBy is null || l.CreatedBy == createdBy)))
                .ToList()
        };
        await StoreNodeAsync(cleanedNode, ct).ConfigureAwait(false);

        // Counterparts: drop their reverse pointers to the deleted links
        foreach (var targetId in targetIds)
        {
            if (ct.IsCancellationRequested) return;

            var target = await GetGraphNodeAsync(targetId, ct).ConfigureAwait(false);
            // Only reverse pointers are matched by link id, so incoming links of other tiers or
            // creators on the target are kept.
            var keptIncoming = target.IncomingLinks.Where(l => !staleLinkIds.Contains(l.Id)).ToList();
            if (keptIncoming.Count != target.IncomingLinks.Count)
            {
                await StoreNodeAsync(target with { IncomingLinks = keptIncoming }, ct).ConfigureAwait(false);
            }
        }

        _logger.LogDebug(
            "Cleared {Count} stale {LinkType} links for {ExperienceId}",
            staleOutgoing.Count, linkType, experienceId);
    }

    /// <summary>
    /// Marks every experience for soft-link recomputation (e.g. a full pass after a
    /// threshold change), so retuned values apply to existing experiences too.
    /// </summary>
    public async Task<int> MarkAllForSoftLinkRecomputeAsync(CancellationToken cancellationToken = default)
    {
        int marked = 0;
        int page = 1;
        while (!cancellationToken.IsCancellationRequested)
        {
            var experiences = await _experienceRepository.GetPagedAsync(page, 200, cancellationToken)
                .ConfigureAwait(false);
            if (!experiences.Items.Any()) break;

            foreach (var exp in experiences.Items)
            {
                if (cancellationToken.IsCancellationRequested) break;
                await MarkForRecomputationAsync(exp.Id, cancellationToken).ConfigureAwait(false);
                marked++;
            }
            page++;
        }

        _logger.LogInformation("Marked {Count} experiences for soft-link recompute", marked);
        return marked;
    }

    #endregion

    #region Private Helpers

    private async Task StoreLinksAsync(
        List<ExperienceGraphLink> links,
        string computedExperienceId,
        CancellationToken cancellationToken)
    {
        // Even with no links, the node is stamped as computed, so it drops out of the fallback
        // recomputation scan.
        if (links.Count == 0)
        {
            // Mark as computed even if no new links
            var node = await GetGraphNodeAsync(computedExperienceId, cancellationToken).ConfigureAwait(false);
            node = node with
            {
                LinksComputedAt = DateTime.UtcNow,
                NeedsRecomputation = false
            };
            await StoreNodeAsync(node, cancellationToken).ConfigureAwait(false);
            return;
        }

        // Load every distinct node once in a single batch, apply all links to the
        // in-memory nodes (per-node dedup per (TargetId, LinkType) / (SourceId, LinkType)),
        // then write everything back in one batch.
        var nodeIds = new HashSet<string> { computedExperienceId };
        foreach (var link in links)
        {
            nodeIds.Add(link.SourceId);
            nodeIds.Add(link.TargetId);
        }

        var nodeJsonMap = await _graphStore.GetMultipleNodeJsonAsync(nodeIds, cancellationToken)
            .ConfigureAwait(false);

        var nodes = new Dictionary<string, ExperienceGraphNode>(nodeIds.Count);
        foreach (var id in nodeIds)
        {
            nodeJsonMap.TryGetValue(id, out var json);
            if (!string.IsNullOrEmpty(json))
            {
                // Assumes stored node JSON always deserializes. A null result would fail on the
                // first `with` below.
                nodes[id] = JsonSerializer.Deserialize<ExperienceGraphNode>(json, SafeJson.CamelCase)!;
            }
            else
            {
                // Uses placeholder title and category for a missing experience. GetGraphNodeAsync
                // leaves them null instead.
                var experience = await _experienceRepository.GetByIdAsync(id, cancellationToken).ConfigureAwait(false);
                nodes[id] = new ExperienceGraphNode
                {
                    ExperienceId = id,
                    Title = experience?.Title ?? "Unknown",
                    Category = experience?.Category ?? "Uncategorized",
                    Tags = experience?.Tags ?? []
                };
            }
        }

        foreach (var link in links)
        {
            // Outgoing link on source (dedup: refresh existing, else append)
            var source = nodes[link.SourceId];
            // Removes any existing link of the same tier to the same target before appending, so
            // recomputation replaces links rather than stacking them. A hard link and a soft link
            // to the same target can coexist.
            nodes[link.SourceId] = source with
            {
                OutgoingLinks = source.OutgoingLinks
                    .Where(l => l.TargetId != link.TargetId || l.LinkType != link.LinkType)
                    .Append(link)
                    .ToList()
            };

            // Incoming link on target (dedup per (source, linkType))
            var target = nodes[link.TargetId];
            nodes[link.TargetId] = target with
            {
                IncomingLinks = target.IncomingLinks
                    .Where(l => l.SourceId != link.SourceId || l.LinkType != link.LinkType)
                    .Append(link)
                    .ToList()
            };
        }

        // The computed node was added to nodeIds up front, so this lookup always succeeds even if
        // it is neither the source nor the target of a link.
        var computedNode = nodes[computedExperienceId];
        nodes[computedExperienceId] = computedNode with
        {
            LinksComputedAt = DateTime.UtcNow,
            NeedsRecomputation = false
        };

        // One batch write for all nodes and links.
        var nodeEntries = nodes
            .Select(kvp => new KeyValuePair<string, string>(
                kvp.Key, JsonSerializer.Serialize(kvp.Value, SafeJson.CamelCase)))
            .ToList();
        var linkEntries = links
            .Select(l => new KeyValuePair<string, string>(
                l.Id, JsonSerializer.Serialize(l, SafeJson.CamelCase)))
            .ToList();

        // Nodes and links are written in a single call, so the reverse pointers and the link
        // documents are stored together.
        await _graphStore.SetBatchAsync(nodeEntries, linkEntries, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike StoreLinksAsync, this writes the link and the two nodes in three separate calls. If a
    /// later write fails, the link document is left stored without its pointers.
    /// </summary>
    private async Task StoreLinkAsync(ExperienceGraphLink link, CancellationToken cancellationToken)
    {
        // Store the link itself
        var linkJson = JsonSerializer.Serialize(link, SafeJson.CamelCase);
        await _graphStore.SetLinkJsonAsync(link.Id, linkJson, cancellationToken).ConfigureAwait(false);

        // Update source node's outgoing links
        var sourceNode = await GetGraphNodeAsync(link.SourceId, cancellationToken).ConfigureAwait(false);
        // Creating a hard link to a target that already has one replaces the earlier link on the
        // node. The earlier link's document is not deleted.
        sourceNode = sourceNode with
        {
            OutgoingLinks = sourceNode.OutgoingLinks
                .Where(l => l.TargetId != link.TargetId || l.LinkType != link.LinkType)
                .Append(link)
                .ToList()
        };
        await StoreNodeAsync(sourceNode, cancellationToken).ConfigureAwait(false);

        // Update target node's incoming links
        var targetNode = await GetGraphNodeAsync(link.TargetId, cancellationToken).ConfigureAwait(false);
        targetNode = targetNode with
        {
            IncomingLinks = targetNode.IncomingLinks
                .Where(l => l.SourceId != link.SourceId || l.LinkType != link.LinkType)
                .Append(link)
                .ToList()
        };
        // This write does not change NeedsRecomputation or LinksComputedAt on either node.
        await StoreNodeAsync(targetNode, cancellationToken).ConfigureAwait(false);
    }

    private async Task StoreNodeAsync(ExperienceGraphNode node, CancellationToken cancellationToken)
    {
        var nodeJson = JsonSerializer.Serialize(node, SafeJson.CamelCase);
        await _graphStore.SetNodeJsonAsync(node.ExperienceId, nodeJson, cancellationToken).ConfigureAwait(false);
    }

    #endregion

}
