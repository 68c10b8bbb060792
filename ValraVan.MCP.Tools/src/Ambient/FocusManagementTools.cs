/*
 * Exposes four MCP tools that manage a focus's memory entries, cache objects, commits and chain
 * links, each handing its work to one injected command handler. Every tool method follows the same
 * path: it packs its parameters into a request record, awaits that tool's handler, and turns the
 * handler's result into the tool's string reply through SemanticToolResponse.FromResult. The op
 * string picks the operation, and this class passes it on without checking it. Per-operation
 * rules, such as which arguments an op requires, are not checked in this class. The class keeps no
 * state apart from the four handler references set in the constructor.
 */
using ModelContextProtocol.Server;
using System.ComponentModel;
using ValraVan.MCP.Tools.McpTools.Ambient.Commands;
using ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure;
using Microsoft.AspNetCore.Authorization;

namespace ValraVan.MCP.Tools.McpTools.Ambient;

[Authorize]
[McpServerToolType]
public class FocusManagementTools(
    IFocusMemoryCommandHandler memoryHandler,
    IFocusCacheCommandHandler cacheHandler,
    IFocusCommitCommandHandler commitHandler,
    IFocusChainCommandHandler chainHandler)
{
    /// <summary>
    /// Each handler is null-checked as the primary-constructor parameter is copied into its field.
    /// A null handler therefore throws ArgumentNullException, naming that parameter, when the tool
    /// type is built rather than later inside a tool call. The same guard is repeated for all four
    /// handlers.
    /// </summary>
    private readonly IFocusMemoryCommandHandler _memoryHandler = memoryHandler ?? throw new ArgumentNullException(nameof(memoryHandler));
    private readonly IFocusCacheCommandHandler _cacheHandler = cacheHandler ?? throw new ArgumentNullException(nameof(cacheHandler));
    private readonly IFocusCommitCommandHandler _commitHandler = commitHandler ?? throw new ArgumentNullException(nameof(commitHandler));
    private readonly IFocusChainCommandHandler _chainHandler = chainHandler ?? throw new ArgumentNullException(nameof(chainHandler));

    /// <summary>
    /// This description is the text MCP clients read to choose arguments. The rules it lists, such
    /// as content being required for add, are not enforced in this method, which forwards every
    /// argument unchanged.
    /// </summary>
    [Description("""
        Manage focus memory — raw knowledge fragments that persist through the focus lifecycle.

        Operations:
        - add: Add a memory entry (content required, category and producedBy optional)
        - list: List recent memories (count defaults to 50)
        - remove: Remove a memory by ID

        Examples:
        - focus_memory('add', 'my-focus', content='Use Redpanda instead of Kafka for small deployments')
        - focus_memory('add', 'my-focus', content='Dragonfly not supported in Frappe v16', category='compatibility')
        - focus_memory('list', 'my-focus')
        - focus_memory('remove', 'my-focus', memoryId='abc123')

        Returns: Status, Message, Memories list, TotalCount
        """)]
    [McpServerTool(Title = "FocusMemory", ReadOnly = false)]
    public async Task<string> focus_memory(
        [Description("Operation: add | list | remove")] string op,
        [Description("Optional. The focus to write to. When omitted, the memory lands in your per-(tenant, user) default focus.")] string? focusKey = null,
        [Description("Memory content text (required for add)")] string? content = null,
        [Description("Optional category for the memory")] string? category = null,
        [Description("Memory ID to remove (required for remove)")] string? memoryId = null,
        [Description("Who produced this memory: user | agent:{id} | saga:{id}")] string? producedBy = null,
        [Description("Number of memories to return (default 50)")] int count = 50)
    {
        // Every parameter goes into the request whatever op is chosen. For example,
        // focus_memory('list', 'my-focus') builds a request with content, category, memoryId and
        // producedBy all null and count 50. A null focusKey is passed through as null.
        var request = new FocusMemoryRequest(op, focusKey, content, category, memoryId, producedBy, count);
        // ConfigureAwait(false) lets the continuation run without returning to any captured
        // synchronization context. Nothing after the await depends on that context.
        var result = await _memoryHandler.HandleAsync(request).ConfigureAwait(false);
        return SemanticToolResponse.FromResult(result);
    }

    /// <summary>
    /// Unlike focus_memory, focusKey is a required, non-nullable parameter here, so the MCP schema
    /// asks for it on every op, including list and purge.
    /// </summary>
    [Description("""
        Manage focus cache — ephemeral key-value objects with optional TTL, purged on commit.

        Operations:
        - set: Set a cache object (objectKey and value required, ttlSeconds optional)
        - get: Get a cache object by key
        - list: List all non-expired cache entries
        - purge: Purge all cache objects for the focus

        Examples:
        - focus_cache('set', 'my-focus', objectKey='jira-issues', value='{"issues":[...]}')
        - focus_cache('set', 'my-focus', objectKey='repo-meta', value='{...}', ttlSeconds=3600)
        - focus_cache('get', 'my-focus', objectKey='jira-issues')
        - focus_cache('list', 'my-focus')
        - focus_cache('purge', 'my-focus')

        Returns: Status, Value, Entries dictionary, Count
        """)]
    [McpServerTool(Title = "FocusCache", ReadOnly = false)]
    public async Task<string> focus_cache(
        [Description("Operation: set | get | list | purge")] string op,
        [Description("Focus key")] string focusKey,
        [Description("Cache object key (required for set/get)")] string? objectKey = null,
        [Description("JSON value to store (required for set)")] string? value = null,
        [Description("TTL in seconds (optional, null = no per-field expiry)")] int? ttlSeconds = null)
    {
        // ttlSeconds stays nullable all the way into the request. A call like set with
        // ttlSeconds=3600 carries 3600, while omitting it carries null, which the description
        // defines as no per-field expiry.
        var request = new FocusCacheRequest(op, focusKey, objectKey, value, ttlSeconds);
        var result = await _cacheHandler.HandleAsync(request).ConfigureAwait(false);
        return SemanticToolResponse.FromResult(result);
    }

    /// <summary>
    /// The method carries its own [Authorize] in addition to the one on the class. The commit op is
    /// described as irreversible, so callers should treat a successful commit as final.
    /// </summary>
    [Description("""
        Commit a focus — creates an immutable snapshot, lands experiences, tombstones working data.

        Operations:
        - commit: Irreversibly commit a focus (focusKey and committedBy required)
        - snapshot: View the committed snapshot for a focus
        - list: List all committed focus snapshots

        Examples:
        - focus_commit('commit', focusKey='sprint-2026-w09', committedBy='user:jdoe', summary='Sprint 9 complete')
        - focus_commit('snapshot', focusKey='sprint-2026-w09')
        - focus_commit('list')

        Returns: CommitResult with SnapshotId, MemoriesPreserved, ExperiencesLanded, CachePurged
        """)]
    [Authorize]
    [McpServerTool(Title = "FocusCommit", ReadOnly = false)]
    public async Task<string> focus_commit(
        [Description("Operation: commit | snapshot | list")] string op,
        [Description("Focus key (required for commit/snapshot)")] string? focusKey = null,
        [Description("Who is committing: user:{id} or agent:{id} (required for commit)")] string? committedBy = null,
        [Description("Optional summary of the committed focus")] string? summary = null,
        [Description("Land experiences to continuum on commit (default true)")] bool landExperiences = true,
        [Description("Purge working data after commit (default true)")] bool purgeWorkingData = true,
        [Description("Number of results for list (default 50)")] int count = 50)
    {
        // Both booleans default to true. A bare commit call therefore requests that experiences
        // are landed and working data is purged unless the caller sets them to false. For the list
        // op, focusKey and committedBy arrive as null and count as 50.
        var request = new FocusCommitToolRequest(op, focusKey, committedBy, summary, landExperiences, purgeWorkingData, count);
        var result = await _commitHandler.HandleAsync(request).ConfigureAwait(false);
        return SemanticToolResponse.FromResult(result);
    }

    /// <summary>
    /// The link and import ops each need a different snapshot id parameter. This method does not
    /// cross-check them, so passing the wrong one only shows up in the handler's result.
    /// </summary>
    [Description("""
        Chain focuses across sprints — link, import memories/experiences, view history.

        Operations:
        - link: Link a focus to a parent committed snapshot
        - import: Import memories and/or hard-link experiences from a committed snapshot
        - history: View the commit chain for a focus

        Examples:
        - focus_chain('link', 'sprint-w10', parentSnapshotId='abc123')
        - focus_chain('import', 'sprint-w10', sourceSnapshotId='abc123', importMemories=true)
        - focus_chain('history', 'sprint-w10')

        Returns: Status, Chain of FocusCommitSummary entries
        """)]
    [McpServerTool(Title = "FocusChain", ReadOnly = false)]
    public async Task<string> focus_chain(
        [Description("Operation: link | import | history")] string op,
        [Description("Focus key")] string focusKey,
        [Description("Parent snapshot ID (required for link)")] string? parentSnapshotId = null,
        [Description("Source snapshot ID (required for import)")] string? sourceSnapshotId = null,
        [Description("Import memories from source (default true)")] bool importMemories = true,
        [Description("Hard-link experiences from source (default true)")] bool hardLinkExperiences = true,
        [Description("Filter: specific experience IDs to import (null = all)")] string[]? experienceFilter = null)
    {
        // A null experienceFilter is forwarded as null, which the parameter description defines as
        // importing all experiences. importMemories and hardLinkExperiences both default to true.
        var request = new FocusChainRequest(op, focusKey, parentSnapshotId, sourceSnapshotId, importMemories, hardLinkExperiences, experienceFilter);
        var result = await _chainHandler.HandleAsync(request).ConfigureAwait(false);
        return SemanticToolResponse.FromResult(result);
    }
}
