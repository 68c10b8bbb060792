/*
 * Walks the experience graph outward from one experience through the graph service. First it
 * normalizes the request: the minimum strength name is mapped to a link type, and the hop count,
 * node limit and links per node are clamped into range. Each returned node becomes a GraphNode
 * whose outgoing and incoming lists are cut to the highest-confidence links, while the full counts
 * are kept beside them. Exceptions are logged with the experience id and returned as
 * "traverse_error".
 */
using System.Diagnostics;
using ValraVan.Application.Abstractions.Handlers;
using ValraVan.Application.Abstractions.Models;
using ValraVan.Application.Interfaces;
using ValraVan.Domain.Entities;
using ValraVan.Domain.ValueObjects;
using ValraVan.SharedKernel;
using Microsoft.Extensions.Logging;

namespace ValraVan.MCP.Tools.McpTools.Graph.Handlers;

/// <summary>
/// Handler for graph traversal operation.
/// </summary>
public class GraphTraverseHandler : IGraphTraverseHandler
{
    /// <summary>
    /// This is the cap for both the node limit and the links kept per node, and it is also the
    /// count used when IncludeAllLinks is set.
    /// </summary>
    private const int MaxLinksPerNode = 200;

    private readonly IExperienceGraphService _graphService;
    private readonly ILogger<GraphTraverseHandler> _logger;

    public GraphTraverseHandler(
        IExperienceGraphService graphService,
        ILogger<GraphTraverseHandler> logger)
    {
        _graphService = graphService ?? throw new ArgumentNullException(nameof(graphService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<Result<GraphTraverseResponse>> HandleAsync(
        GraphTraverseRequest request,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(request.ExperienceId))
        {
            return Result<GraphTraverseResponse>.Failure(new Error("validation", "experienceId is required"));
        }

        var sw = Stopwatch.StartNew();

        try
        {
            // The match ignores case. A null or unknown name gives null, which is passed to the
            // service as is, while the response echoes the raw request text.
            var minType = request.MinStrength?.ToLowerInvariant() switch
            {
                "hard" => (GraphLinkType?)GraphLinkType.Hard,
                "strong" => (GraphLinkType?)GraphLinkType.Strong,
                "soft" => (GraphLinkType?)GraphLinkType.Soft,
                _ => null
            };

            // For example, Hops 5 becomes 3 and Hops 0 becomes 1, and Limit 500 becomes 200 while
            // Limit 0 becomes 1.
            var hops = Math.Clamp(request.Hops, 1, 3);
            var limit = Math.Clamp(request.Limit, 1, MaxLinksPerNode);
            // IncludeAllLinks only raises the per-node count to 200, so even then a node's lists
            // hold at most 200 links.
            var linksPerNode = request.IncludeAllLinks
                ? MaxLinksPerNode
                : Math.Clamp(request.LinksPerNode, 1, MaxLinksPerNode);

            var nodes = await _graphService.TraverseGraphAsync(
                request.ExperienceId, hops, limit, minType, cancellationToken).ConfigureAwait(false);

            sw.Stop();

            // An outgoing link leaves its source null and an incoming link leaves its target null,
            // since the node itself is the missing end. The link type name is lower-cased, for
            // example Strong becomes "strong". The two counts come from the full lists, so callers
            // can see how many links were cut.
            var nodeList = nodes.Select(n => new GraphNode(
                n.ExperienceId,
                n.Title,
                n.Category,
                n.Tags,
                TopByConfidence(n.OutgoingLinks, linksPerNode)
                    .Select(l => new GraphLink(null, l.TargetId, l.Relationship, l.LinkType.ToString().ToLowerInvariant(), l.Confidence, l.Distance, l.SharedTags))
                    .ToList(),
                TopByConfidence(n.IncomingLinks, linksPerNode)
                    .Select(l => new GraphLink(l.SourceId, null, l.Relationship, l.LinkType.ToString().ToLowerInvariant(), l.Confidence, l.Distance, l.SharedTags))
                    .ToList(),
                n.LinksComputedAt,
                n.OutgoingLinks.Count,
                n.IncomingLinks.Count
            )).ToList();

            // The truncation flag is set when nodes.Count >= limit. Ten nodes with a limit of 10
            // are therefore flagged even if no more nodes exist.
            return Result<GraphTraverseResponse>.Success(new GraphTraverseResponse(
                request.ExperienceId,
                hops,
                limit,
                nodes.Count >= limit,
                request.MinStrength,
                nodes.Count,
                nodeList,
                sw.ElapsedMilliseconds));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Graph traversal failed for {ExperienceId}", request.ExperienceId);
            return Result<GraphTraverseResponse>.Failure(new Error("traverse_error",
                ExceptionSanitizer.Sanitize(ex)));
        }
    }

    /// <summary>
    /// The list is sorted only when it has more than max links. For example, 250 links with max 200
    /// yield the 200 highest-confidence links in descending order, while 150 links come back
    /// unchanged in their stored order. OrderByDescending is stable, so links with equal confidence
    /// keep their input order.
    /// </summary>
    private static IEnumerable<ExperienceGraphLink> TopByConfidence(
        IReadOnlyList<ExperienceGraphLink> links,
        int max) =>
        links.Count > max
            ? links.OrderByDescending(l => l.Confidence).Take(max)
            : links;
}
