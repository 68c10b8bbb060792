/*
 * Exposes four MCP tools that publish, list, read and retire workflow definitions. Each tool wraps
 * its arguments in a request object, awaits the matching injected handler, and turns the handler's
 * result into the tool's string reply through SemanticToolResponse.FromResult. The class holds
 * nothing but its handlers, so the tools can be called in any order. The class-level Authorize
 * attribute requires an authenticated caller for every tool.
 */
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.MCP.Tools.McpTools.Ambient.Commands;
using ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure;
using Microsoft.AspNetCore.Authorization;
using ModelContextProtocol.Server;

namespace ValraVan.MCP.Tools.McpTools.Ambient;

/// <summary>MCP tools to author and manage native <c>WorkflowDefinition</c>s.</summary>
[McpServerToolType]
[Authorize]
public sealed class WorkflowDefinitionTools
{
    /// <summary>
    /// Each handler is set once in the constructor and only read afterwards, so no state carries
    /// over from one tool call to the next.
    /// </summary>
    private readonly IWorkflowDefinitionPublishCommandHandler publishHandler;
    private readonly IWorkflowDefinitionRetireCommandHandler retireHandler;
    private readonly IWorkflowDefinitionGetCommandHandler getHandler;
    private readonly IWorkflowDefinitionListCommandHandler listHandler;

    /// <summary>DI ctor — the MCP tool container injects each command handler.</summary>
    public WorkflowDefinitionTools(IWorkflowDefinitionPublishCommandHandler publish, IWorkflowDefinitionRetireCommandHandler retire, IWorkflowDefinitionGetCommandHandler get, IWorkflowDefinitionListCommandHandler list)
    {
        this.publishHandler = publish;
        this.retireHandler = retire;
        this.getHandler = get;
        this.listHandler = list;
    }

    /// <summary>
    /// ReadOnly = false tells MCP clients this tool changes state. The JSON is forwarded unparsed,
    /// and statusVocabulary stays null when it is omitted. Whatever the handler returns, lint
    /// errors included, becomes the reply.
    /// </summary>
    [McpServerTool(Title = "ProcessDefinitionPublish", ReadOnly = false)]
    [Description("Publish a native WorkflowDefinition (statechart incl. Fork/Join/Decision gateways) as the next immutable version for the caller's tenant. Lint errors block the publish and are returned.")]
    public async Task<string> process_definition_publish(
        [Description("The full WorkflowDefinition as JSON")] string definitionJson,
        [Description("Optional participant status vocabulary; omit for a native definition with no status projection")] string[]? statusVocabulary = null,
        CancellationToken ct = default)
        => SemanticToolResponse.FromResult(await this.publishHandler.HandleAsync(new WorkflowDefinitionPublishRequest(definitionJson, statusVocabulary), ct).ConfigureAwait(false));

    /// <summary>
    /// Only the cancellation token reaches the handler, with no tenant or filter argument, so any
    /// tenant scoping must happen inside the handler.
    /// </summary>
    [McpServerTool(Title = "ProcessDefinitionList", ReadOnly = true)]
    [Description("List the caller's tenant's active (non-retired) process definitions with node/transition/gateway counts.")]
    public async Task<string> process_definition_list(CancellationToken ct = default)
        => SemanticToolResponse.FromResult(await this.listHandler.HandleAsync(ct).ConfigureAwait(false));

    /// <summary>
    /// The key is forwarded exactly as given. Any lookup of the latest or non-retired version is
    /// done by the handler.
    /// </summary>
    [McpServerTool(Title = "ProcessDefinitionGet", ReadOnly = true)]
    [Description("Read a process definition's latest non-retired version (its full JSON) for the caller's tenant.")]
    public async Task<string> process_definition_get(
        [Description("The definition key, e.g. 'time:timesheet-period'")] string key,
        CancellationToken ct = default)
        => SemanticToolResponse.FromResult(await this.getHandler.HandleAsync(new WorkflowDefinitionGetRequest(key), ct).ConfigureAwait(false));

    /// <summary>
    /// Marked ReadOnly = false because retiring writes a new version rather than only reading. This
    /// method carries no role attribute of its own, unlike workflow_rebuild.
    /// </summary>
    [McpServerTool(Title = "ProcessDefinitionRetire", ReadOnly = false)]
    [Description("Tombstone-retire a process definition (appends a retired version so the latest is hidden) for the caller's tenant. Requires the admin role.")]
    public async Task<string> process_definition_retire(
        [Description("The definition key to retire")] string key,
        CancellationToken ct = default)
        => SemanticToolResponse.FromResult(await this.retireHandler.HandleAsync(new WorkflowDefinitionRetireRequest(key), ct).ConfigureAwait(false));
}
