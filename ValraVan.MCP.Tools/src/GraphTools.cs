/*
 * Exposes one MCP tool, graph, that sends a string operation to one of four graph handlers:
 * traversal, statistics, link creation and link removal. The constructor takes the four handlers
 * and a logger from dependency injection and rejects null for each of them. The tool lowercases op
 * and routes to a private Handle method. That method checks the ids its operation needs, builds
 * the handler's request record, awaits the handler and turns its success or failure result into a
 * JSON string. Bad input and handler errors come back as a JSON envelope with a success flag
 * instead of an exception.
 */
using System.ComponentModel;
using System.Text.Json;
using ValraVan.Application.Abstractions.Handlers;
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;

namespace ValraVan.MCP.Tools.McpTools;

/// <summary>
/// Authorize on the type requires an authenticated caller for every tool in the class, and
/// McpServerToolType lets the MCP server discover the tool methods.
/// </summary>
[Authorize]
[McpServerToolType]
public class GraphTools
{
    /// <summary>
    /// Each handler serves exactly one operation; the fields are set once in the constructor and
    /// read only by the matching Handle method.
    /// </summary>
    private readonly IGraphTraverseHandler _traverseHandler;
    private readonly IGraphStatsHandler _statsHandler;
    private readonly IGraphLinkHandler _linkHandler;
    private readonly IGraphUnlinkHandler _unlinkHandler;
    private readonly ILogger<GraphTools> _logger;

    public GraphTools(
        IGraphTraverseHandler traverseHandler,
        IGraphStatsHandler statsHandler,
        IGraphLinkHandler linkHandler,
        IGraphUnlinkHandler unlinkHandler,
        ILogger<GraphTools> logger)
    {
        _traverseHandler = traverseHandler ?? throw new ArgumentNullException(nameof(traverseHandler));
        _statsHandler = statsHandler ?? throw new ArgumentNullException(nameof(statsHandler));
        _linkHandler = linkHandler ?? throw new ArgumentNullException(nameof(linkHandler));
        _unlinkHandler = unlinkHandler ?? throw new ArgumentNullException(nameof(unlinkHandler));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// ReadOnly is false because link and unlink change the graph, even though traverse and stats
    /// only read it.
    /// </summary>
    [McpServerTool(Title = "Graph", ReadOnly = false)]
    [Description(@"Knowledge graph operations for experience CONNECTIONS (not content search).

⚠️ graph is for LINKS between experiences, not for searching:
- similar(query) → Search for content
- graph(op='traverse') → Follow links between experiences

Operations:
- traverse: Follow links from an experience (was: explore)
- stats: Get graph statistics
- link: Create link between experiences
- unlink: Remove a link

Examples:
- graph(op='traverse', experienceId='exp-123') - Follow links from exp-123
- graph(op='traverse', experienceId='exp-123', hops=2) - 2-hop traversal
- graph(op='stats') - Total experiences and links count
- graph(op='link', sourceId='exp-1', targetId='exp-2')
- graph(op='unlink', linkId='link-123')

Relationships for link: related, alternative, prerequisite, supersedes, derived_from")]
    public async Task<string> graph(
        [Description("Operation: traverse, stats, link, unlink")] string op,
        [Description("Experience ID to start from (for traverse)")] string? experienceId = null,
        [Description("Source experience ID (for link)")] string? sourceId = null,
        [Description("Target experience ID (for link)")] string? targetId = null,
        [Description("Link ID to remove (for unlink)")] string? linkId = null,
        [Description("Relationship type (for link): related, alternative, prerequisite, supersedes, derived_from")] string relationship = "related",
        [Description("Create link in both directions (for link)")] bool bidirectional = true,
        [Description("Optional explanation for link")] string? reason = null,
        [Description("Number of hops to traverse 1-3 (for traverse)")] int hops = 1,
        [Description("Maximum nodes to return (for traverse)")] int limit = 50,
        [Description("Minimum link strength: soft, strong, hard (for traverse)")] string? minStrength = null,
        [Description("Max links returned per node, top-N by confidence; totals stay in outgoingLinkCount/incomingLinkCount (for traverse)")] int linksPerNode = 5,
        [Description("Return full per-node link arrays (hard-capped at 200/direction) — only for consumers that need every edge (for traverse)")] bool includeAllLinks = false)
    {
        // Matching ignores case, so 'Traverse' and 'STATS' both work, and 'explore' is accepted as
        // an alias for traverse. Parameters that don't belong to the chosen operation are ignored,
        // so op='stats' with hops=3 just returns stats. An unknown operation yields an error
        // envelope that lists the valid ones.
        return op.ToLowerInvariant() switch
        {
            "traverse" or "explore" => await HandleTraverseAsync(experienceId, hops, limit, minStrength, linksPerNode, includeAllLinks).ConfigureAwait(false),
            "stats" => await HandleStatsAsync().ConfigureAwait(false),
            "link" => await HandleLinkAsync(sourceId, targetId, relationship, bidirectional, reason).ConfigureAwait(false),
            "unlink" => await HandleUnlinkAsync(linkId).ConfigureAwait(false),
            _ => Error($"Unknown operation '{op}'. Valid: traverse, stats, link, unlink")
        };
    }

    private async Task<string> HandleTraverseAsync(string? experienceId, int hops, int limit, string? minStrength, int linksPerNode, bool includeAllLinks)
    {
        // Only the presence of the id is checked here; hops, limit, minStrength and linksPerNode
        // are passed to the handler unchanged and are not range-checked in this class.
        if (string.IsNullOrEmpty(experienceId))
        {
            return Error("experienceId is required for traverse operation");
        }

        var request = new GraphTraverseRequest(
            ExperienceId: experienceId,
            Hops: hops,
            Limit: limit,
            MinStrength: minStrength,
            LinksPerNode: linksPerNode,
            IncludeAllLinks: includeAllLinks);
        var result = await _traverseHandler.HandleAsync(request).ConfigureAwait(false);

        // The handler reports its outcome through a result object rather than by throwing. On
        // success its Value becomes the data field; otherwise its error message becomes the error
        // field.
        if (result.IsSuccess)
        {
            return Ok(result.Value);
        }
        return Error(result.Error!.Message);
    }

    private async Task<string> HandleStatsAsync()
    {
        // Stats takes no input, so an empty request is sent.
        var request = new GraphStatsRequest();
        var result = await _statsHandler.HandleAsync(request).ConfigureAwait(false);

        if (result.IsSuccess)
        {
            return Ok(result.Value);
        }
        return Error(result.Error!.Message);
    }

    private async Task<string> HandleLinkAsync(string? sourceId, string? targetId, string? relationship, bool bidirectional, string? reason)
    {
        // The ids are checked in order, so when both are missing only the sourceId error is
        // reported.
        if (string.IsNullOrEmpty(sourceId))
        {
            return Error("sourceId is required for link operation");
        }
        if (string.IsNullOrEmpty(targetId))
        {
            return Error("targetId is required for link operation");
        }

        // With the tool defaults, a bare link call asks for a two-way 'related' link. The
        // relationship string is not checked against the listed types in this class.
        var request = new GraphLinkRequest(
            SourceId: sourceId,
            TargetId: targetId,
            Relationship: relationship,
            Bidirectional: bidirectional,
            Reason: reason);
        var result = await _linkHandler.HandleAsync(request).ConfigureAwait(false);

        if (result.IsSuccess)
        {
            return Ok(result.Value);
        }
        return Error(result.Error!.Message);
    }

    private async Task<string> HandleUnlinkAsync(string? linkId)
    {
        if (string.IsNullOrEmpty(linkId))
        {
            return Error("linkId is required for unlink operation");
        }

        // A link is removed by its own id, not by its source and target pair.
        var request = new GraphUnlinkRequest(LinkId: linkId);
        var result = await _unlinkHandler.HandleAsync(request).ConfigureAwait(false);

        if (result.IsSuccess)
        {
            return Ok(result.Value);
        }
        return Error(result.Error!.Message);
    }

    /// <summary>
    /// Ok and Error share one envelope shape, {success:true,data:...} or {success:false,error:...},
    /// so clients can branch on the success flag alone.
    /// </summary>
    private static string Ok(object data) =>
        JsonSerializer.Serialize(new { success = true, data }, SafeJson.CamelCase);

    private static string Error(string msg) =>
        JsonSerializer.Serialize(new { success = false, error = msg }, SafeJson.CamelCase);
}
