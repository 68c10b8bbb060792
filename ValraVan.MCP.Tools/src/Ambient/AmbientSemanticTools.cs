/*
 * Maps each semantic MCP tool onto its own injected handler. Arguments are copied into that
 * handler's request record in parameter order, the call is awaited, and
 * SemanticToolResponse.FromResult turns the Result into the returned string. Only remember reads
 * the HTTP context, to stamp the caller's user id on its request. The other tools send no identity
 * of their own beyond the [Authorize] requirement on the class. Limit parameters default to null
 * here, so the defaults named in their descriptions are not set in this class.
 */
using System.ComponentModel;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using ModelContextProtocol.Server;
using ValraVan.Application.Abstractions.Handlers;
using ValraVan.Application.Abstractions.Models;
using ValraVan.Identity.Abstractions;

namespace ValraVan.MCP.Tools.McpTools.Ambient;

/// <summary>
/// The primary semantic tools (landscape, similar, explore, drill, remember, forget, aggregate,
/// embed). Thin dispatchers onto the query and command handlers; every answer is the
/// <see cref="SemanticToolResponse"/> envelope of the handler result.
/// </summary>
[Authorize]
[McpServerToolType]
public sealed class AmbientSemanticTools(
    ILandscapeQueryHandler landscapeHandler,
    ISimilarQueryHandler similarHandler,
    IExploreQueryHandler exploreHandler,
    IDrillQueryHandler drillHandler,
    IRememberCommandHandler rememberHandler,
    IForgetCommandHandler forgetHandler,
    IAggregateCommandHandler aggregateHandler,
    IEmbedCommandHandler embedHandler,
    IIdentityProvider identity,
    IHttpContextAccessor http)
{
    /// <summary>
    /// focusKey, include and depth are forwarded as given for the graph part of the request; null
    /// means the client did not supply them.
    /// </summary>
    [Description("Get the big picture: active focuses, recent activity and continuum hints. With a query the " +
                 "focuses are ranked by semantic distance, otherwise by recency.")]
    [McpServerTool(Title = "Landscape", ReadOnly = true)]
    public async Task<string> landscape(
        [Description("Current focus name")] string? focus = null,
        [Description("Optional query to rank focuses semantically")] string? query = null,
        [Description("Maximum focuses and recent items (default 10)")] int? limit = null,
        [Description("Focus key whose graph is built or reused")] string? focusKey = null,
        [Description("Graph candidates to load")] int? include = null,
        [Description("Graph depth")] int? depth = null,
        CancellationToken ct = default)
        => SemanticToolResponse.FromResult(await landscapeHandler.HandleAsync(
            new LandscapeRequest(focus, query, limit, focusKey, include, depth), ct).ConfigureAwait(false));

    /// <summary>
    /// tags stays one raw comma-separated string here, and splitting it is left to the handler.
    /// </summary>
    [Description("Find related items across experiences, focus items and the continuum by semantic similarity.")]
    [McpServerTool(Title = "Similar", ReadOnly = true)]
    public async Task<string> similar(
        [Description("Text to search for")] string query,
        [Description("Optional category filter")] string? category = null,
        [Description("Maximum results")] int? limit = null,
        [Description("Focus key whose graph joins the search")] string? focusKey = null,
        [Description("Graph candidates to load")] int? include = null,
        [Description("Graph depth")] int? depth = null,
        [Description("Optional comma-separated tags")] string? tags = null,
        CancellationToken ct = default)
        => SemanticToolResponse.FromResult(await similarHandler.HandleAsync(
            new SimilarRequest(query, category, limit, focusKey, include, depth, Tags: tags), ct).ConfigureAwait(false));

    /// <summary>
    /// Here depth is a string switch where 'full' adds the stash. It is not the integer graph depth
    /// taken by landscape and similar.
    /// </summary>
    [Description("Deep dive into one focus: its live items, optionally its stash (depth='full') and recent memories.")]
    [McpServerTool(Title = "Explore", ReadOnly = true)]
    public async Task<string> explore(
        [Description("Focus name")] string focus,
        [Description("Optional item type filter")] string? type = null,
        [Description("'full' adds the stash")] string? depth = null,
        [Description("Maximum items (default 50)")] int? limit = null,
        CancellationToken ct = default)
        => SemanticToolResponse.FromResult(await exploreHandler.HandleAsync(
            new ExploreRequest(focus, type, depth, limit), ct).ConfigureAwait(false));

    /// <summary>
    /// recall defaults to false, so a plain drill only reads; passing true asks the handler to
    /// record the recall on the experience.
    /// </summary>
    [Description("Get the exact details of one item: an experience id, 'focus/itemKey', or a continuum record id.")]
    [McpServerTool(Title = "Drill", ReadOnly = true)]
    public async Task<string> drill(
        [Description("Item id")] string id,
        [Description("Optional item key to look up in the focuses")] string? itemKey = null,
        [Description("Record the recall on the experience")] bool recall = false,
        CancellationToken ct = default)
        => SemanticToolResponse.FromResult(await drillHandler.HandleAsync(
            new DrillRequest(id, itemKey, recall), ct).ConfigureAwait(false));

    [Description("Store knowledge for later retrieval (a memory, finding or experience) in a focus.")]
    [McpServerTool(Title = "Remember", ReadOnly = false)]
    public async Task<string> remember(
        [Description("Short key of the item")] string key,
        [Description("Content to store")] string content,
        [Description("Item type (default 'memory')")] string type = "memory",
        [Description("Focus to store in")] string? focus = null,
        [Description("Optional comma-separated tags")] string? tags = null,
        [Description("Optional category")] string? category = null,
        [Description("Optional comma-separated parent ids")] string? parentIds = null,
        CancellationToken ct = default)
    {
        // HttpContext can be null outside an HTTP request, and an unauthenticated principal gives
        // no user id; in both cases UserId stays null instead of the call failing.
        var user = http.HttpContext?.User;
        // UserId is set through an initializer, so it is not among the positional values copied
        // from the tool parameters.
        var request = new RememberRequest(key, content, type, focus, tags, category, parentIds)
        {
            UserId = user?.Identity?.IsAuthenticated == true ? identity.GetUserId(user) : null
        };
        return SemanticToolResponse.FromResult(await rememberHandler.HandleAsync(request, ct).ConfigureAwait(false));
    }

    /// <summary>
    /// Marked Destructive so MCP clients can treat the call as a deletion; what kind of id is given
    /// is not checked here.
    /// </summary>
    [Description("Forget (delete) a stored item by id.")]
    [McpServerTool(Title = "Forget", ReadOnly = false, Destructive = true)]
    public async Task<string> forget([Description("Item id")] string id, CancellationToken ct = default)
        => SemanticToolResponse.FromResult(await forgetHandler.HandleAsync(new ForgetRequest(id), ct).ConfigureAwait(false));

    /// <summary>
    /// Aggregation writes a digest and changes the focus status, which is why the tool is not
    /// read-only.
    /// </summary>
    [Description("Summarize a focus into the continuum and mark it committed.")]
    [McpServerTool(Title = "Aggregate", ReadOnly = false)]
    public async Task<string> aggregate([Description("Focus name")] string focus, CancellationToken ct = default)
        => SemanticToolResponse.FromResult(await aggregateHandler.HandleAsync(new AggregateRequest(focus), ct).ConfigureAwait(false));

    /// <summary>
    /// batchSize and maxTotal default to 50 and 100 in the signature itself, so these values reach
    /// the handler even when the client omits them.
    /// </summary>
    [Description("Embed experiences that have no vector yet, in batches.")]
    [McpServerTool(Title = "Embed", ReadOnly = false)]
    public async Task<string> embed(
        [Description("Batch size (default 50)")] int batchSize = 50,
        [Description("Maximum experiences in this call (default 100)")] int maxTotal = 100,
        CancellationToken ct = default)
        => SemanticToolResponse.FromResult(await embedHandler.HandleAsync(new EmbedRequest(batchSize, maxTotal), ct).ConfigureAwait(false));
}
