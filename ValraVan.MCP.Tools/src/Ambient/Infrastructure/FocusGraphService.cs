/*
 * Builds a graph around a focus query in two stages. A similarity search gives the depth-1 nodes,
 * each with distance 1 minus its similarity. A breadth-first walk over each frontier node's
 * outgoing experience-graph links then adds deeper nodes until the configured depth or the node
 * limit is hit. BuildGraphAsync does not cache what it builds: SaveGraphAsync stores graphs in the
 * memory cache under a per-focus key, and GetGraphAsync returns that same instance.
 * ShouldRecenterGraph and GetGraphNodes only read a graph passed in.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using ValraVan.Application.Abstractions.Models;
using ValraVan.Application.Interfaces;
using ValraVan.MCP.Tools.McpTools.Ambient.Queries;
using ValraVan.SharedKernel;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure;

/// <summary>
/// Builds and caches per-focus graphs: the experiences most similar to the focus query (depth 1),
/// then the experiences those link to in the experience graph (depth 2 and beyond). Graphs live in
/// the memory cache for <see cref="FocusGraph.TtlSeconds"/>, sliding on every read.
/// </summary>
public sealed class FocusGraphService(
    IExperienceQueries experiences,
    IExperienceGraphService experienceGraph,
    IMemoryCache cache,
    ILogger<FocusGraphService> logger) : IFocusGraphService
{
    private static string CacheKey(string focusKey) => "focus-graph:" + focusKey;

    /// <inheritdoc />
    public Task<Result<FocusGraph?>> GetGraphAsync(string focusKey, CancellationToken cancellationToken = default)
    {
        // A miss and a cached null both return success with a null graph, not a failure.
        if (!cache.TryGetValue(CacheKey(focusKey), out FocusGraph? graph) || graph is null)
            return Task.FromResult(Result<FocusGraph?>.Success(null));
        // Mutates the cached instance itself, so every holder of that graph sees the new time.
        graph.LastAccessedAt = DateTime.UtcNow;
        return Task.FromResult(Result<FocusGraph?>.Success(graph));
    }

    /// <inheritdoc />
    public async Task<Result<FocusGraph>> BuildGraphAsync(
        string focusKey, string query, float[] queryVector, FocusGraphConfig? config = null,
        CancellationToken cancellationToken = default)
    {
        config ??= new FocusGraphConfig();
        var search = await experiences.SearchSimilarAsync(query, config.Include, config.MinScore, null, cancellationToken)
            .ConfigureAwait(false);
        if (search.IsFailure)
            return Result<FocusGraph>.Failure(search.Error!);

        var graph = new FocusGraph { FocusKey = focusKey, CenterText = query, CenterVector = queryVector, Config = config };
        var byId = new Dictionary<string, FocusGraphNode>(StringComparer.Ordinal);
        // Hits are sorted by score, highest first, so that for a repeated ID the best-scoring hit
        // is kept and later copies are skipped. Example: a score of 0.82 gives a distance of 0.18.
        foreach (var hit in search.Value!.OrderByDescending(h => h.SimilarityScore))
        {
            if (byId.ContainsKey(hit.Id)) continue;
            var node = new FocusGraphNode
            {
                Id = hit.Id, Source = "experience", Distance = 1.0 - hit.SimilarityScore,
                Depth = 1, Category = hit.Category, Title = hit.Title
            };
            byId[hit.Id] = node;
            graph.Nodes.Add(node);
            graph.Edges.Add(new FocusGraphEdge
            {
                SourceId = focusKey, TargetId = hit.Id, Relationship = "similar", Score = hit.SimilarityScore
            });
        }

        // Breadth-first over the experience graph's links, one level per remaining depth.
        var frontier = graph.Nodes.ToList();
        // The walk stops at config.Depth, when a level adds no nodes, or once the node count
        // reaches config.Include. Depth-1 nodes are not capped by Include in this method.
        for (var depth = 2; depth <= config.Depth && frontier.Count > 0 && graph.Nodes.Count < config.Include; depth++)
        {
            var next = new List<FocusGraphNode>();
            foreach (var parent in frontier)
            {
                var linked = await TryGetNodeAsync(parent.Id, cancellationToken).ConfigureAwait(false);
                if (linked is null) continue;
                foreach (var link in linked.OutgoingLinks)
                {
                    // Every link gets an edge, even when its target is already a node or the
                    // Include cap blocks a new one, so an edge can point at an ID absent from
                    // Nodes.
                    graph.Edges.Add(new FocusGraphEdge
                    {
                        SourceId = parent.Id, TargetId = link.TargetId, Relationship = link.Relationship,
                        Strength = link.LinkType.ToString().ToLowerInvariant(), Score = link.Confidence
                    });
                    if (byId.ContainsKey(link.TargetId) || graph.Nodes.Count >= config.Include) continue;
                    // Distance accumulates along the path and is capped at 1.0. Example: parent
                    // 0.18, no link distance and confidence 0.7 give 0.18 + 0.3 = 0.48; parent 0.6
                    // with link distance 0.5 gives 1.0. Deeper nodes get no Category or Title.
                    var node = new FocusGraphNode
                    {
                        Id = link.TargetId, Source = "experience", Depth = depth,
                        Distance = Math.Min(1.0, parent.Distance + (link.Distance ?? 1.0 - link.Confidence))
                    };
                    byId[node.Id] = node;
                    graph.Nodes.Add(node);
                    next.Add(node);
                }
            }
            frontier = next;
        }

        return Result<FocusGraph>.Success(graph);
    }

    /// <inheritdoc />
    public Task<Result> SaveGraphAsync(FocusGraph graph, CancellationToken cancellationToken = default)
    {
        // Overwrites any graph already stored for the key. A TtlSeconds of zero or less still
        // keeps the graph for one second, and each read resets the sliding window.
        cache.Set(CacheKey(graph.FocusKey), graph,
            new MemoryCacheEntryOptions { SlidingExpiration = TimeSpan.FromSeconds(Math.Max(1, graph.TtlSeconds)) });
        return Task.FromResult(Result.Success());
    }

    /// <inheritdoc />
    public bool ShouldRecenterGraph(FocusGraph graph, float[] newQueryVector)
    {
        if (!graph.Config.AutoRecenter) return false;
        // With auto-recenter on, a graph without a center vector always recenters. Otherwise it
        // recenters only when the cosine distance exceeds the threshold, for example 0.35 against
        // a threshold of 0.3.
        if (graph.CenterVector is null) return true;
        return VectorMath.CosineDistance(graph.CenterVector, newQueryVector) > graph.Config.RecenterThreshold;
    }

    /// <inheritdoc />
    public List<FocusGraphNode> GetGraphNodes(FocusGraph graph, int? limit = null)
    {
        // Nodes come in order of nearest level first, then smallest distance. A null limit returns
        // all nodes.
        var ordered = graph.Nodes.OrderBy(n => n.Depth).ThenBy(n => n.Distance);
        return (limit is { } l ? ordered.Take(l) : ordered).ToList();
    }

    private async Task<ValraVan.Domain.Entities.ExperienceGraphNode?> TryGetNodeAsync(string id, CancellationToken ct)
    {
        try
        {
            return await experienceGraph.GetGraphNodeAsync(id, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure other than cancellation is logged at debug level and treated like a node
            // without links, so one failed lookup does not fail the build.
            logger.LogDebug(ex, "Graph links unavailable for {Id}", id);
            return null;
        }
    }
}
