/*
 * Exposes four MCP tools over process cases: start one on a subject, list them with filters, read
 * one by id, and rebuild the case read model. Every tool follows the same path: build a request
 * from its arguments where it has any, await the injected handler, and wrap the result with
 * SemanticToolResponse.FromResult into the string reply. The handlers are the only state, and none
 * of the tools depends on another having been called first. Every tool needs an authenticated
 * caller, and the rebuild tool also needs the admin role.
 */
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.MCP.Tools.McpTools.Ambient.Commands;
using ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure;
using Microsoft.AspNetCore.Authorization;
using ModelContextProtocol.Server;

namespace ValraVan.MCP.Tools.McpTools.Ambient;

/// <summary>Expose process cases in MCP: start them on a subject, and list or inspect the ones that exist.</summary>
[McpServerToolType]
[Authorize]
public sealed class WorkflowQueryTools
{
    /// <summary>
    /// The handlers are assigned once by the constructor and never reassigned.
    /// </summary>
    private readonly IWorkflowListCommandHandler listHandler;
    private readonly IWorkflowGetCommandHandler getHandler;
    private readonly IWorkflowStartCommandHandler startHandler;
    private readonly IWorkflowRebuildCommandHandler rebuildHandler;

    /// <summary>DI ctor — the MCP tool container injects each query handler.</summary>
    public WorkflowQueryTools(IWorkflowListCommandHandler list, IWorkflowGetCommandHandler get, IWorkflowStartCommandHandler start, IWorkflowRebuildCommandHandler rebuild)
    {
        this.listHandler = list;
        this.getHandler = get;
        this.startHandler = start;
        this.rebuildHandler = rebuild;
    }

    /// <summary>
    /// The definition key, subject and optional reason are passed to the handler unchanged. The
    /// idempotency described to clients depends on how the handler derives the case id, not on
    /// anything done here.
    /// </summary>
    [McpServerTool(Title = "WorkflowStart", ReadOnly = false)]
    [Description("Start a case of a published process definition on a subject (a document ref, issue key, product id — whatever the process is about). Idempotent: the case id is derived from the definition and the subject, so asking twice yields the one case rather than two. Returns alreadyExisted=true when it was already running.")]
    public async Task<string> workflow_start(
        [Description("Which process to run, e.g. 'plm.product.publish'. Use process_definition_list to see them.")] string definitionKey,
        [Description("What the case is about — a document ref, issue key or id. Also makes the start idempotent.")] string subject,
        [Description("Why it was started; recorded on the case for whoever reads it later")] string? reason = null,
        CancellationToken ct = default)
        => SemanticToolResponse.FromResult(await this.startHandler.HandleAsync(new WorkflowStartRequestDto(definitionKey, subject, reason), ct).ConfigureAwait(false));

    /// <summary>
    /// Null filters and the defaults limit 50 and offset 0 are forwarded as they stand. Any cap on
    /// limit, or check of the status text, is left to the handler. For example, omitting every
    /// argument asks for the first 50 cases with no filter.
    /// </summary>
    [McpServerTool(Title = "WorkflowList", ReadOnly = true)]
    [Description("List the caller's tenant's process cases (running instances) with their status and the nodes their tokens are sitting at. Filter by definition key, status (Running/Suspended/Completed/Failed), or node — 'node' answers 'which cases are waiting at legal_review'.")]
    public async Task<string> workflow_list(
        [Description("Only cases of this process definition, e.g. 'plm.product.publish'")] string? definitionKey = null,
        [Description("Only cases with this status: Running, Suspended, Completed or Failed")] string? status = null,
        [Description("Only cases with a live token at this node")] string? node = null,
        [Description("Page size, capped at 100")] int limit = 50,
        [Description("Rows to skip")] int offset = 0,
        CancellationToken ct = default)
        => SemanticToolResponse.FromResult(await this.listHandler.HandleAsync(new WorkflowListRequest(definitionKey, status, node, limit, offset), ct).ConfigureAwait(false));

    /// <summary>
    /// The case id is forwarded as given, with no parsing or format check at this layer.
    /// </summary>
    [McpServerTool(Title = "WorkflowGet", ReadOnly = true)]
    [Description("Read one case: its status, every live token with the node and scope it rests at, the approval request any suspended token is waiting on, its participant bindings, and its failure reason if it failed.")]
    public async Task<string> workflow_get(
        [Description("The case id, e.g. 'case:acme:plm.product.publish:8f3c…'")] string caseId,
        CancellationToken ct = default)
        => SemanticToolResponse.FromResult(await this.getHandler.HandleAsync(new WorkflowGetRequest(caseId), ct).ConfigureAwait(false));

    /// <summary>
    /// This Authorize attribute adds an admin role requirement on top of the class-level one, so
    /// the caller must be authenticated and also hold the admin role. Removing it would open this
    /// cross-tenant rebuild to any authenticated caller.
    /// </summary>
    [McpServerTool(Title = "WorkflowRebuild", ReadOnly = false)]
    [Description("Reproject every case in the event store into the case read model. Use when the list looks stale or incomplete — case events publish at-most-once, so a broker outage can leave the projection behind. Idempotent. Reads the whole event store across all tenants, so it requires the admin role.")]
    [Authorize(Roles = "admin")]
    public async Task<string> workflow_rebuild(CancellationToken ct = default)
        => SemanticToolResponse.FromResult(await this.rebuildHandler.HandleAsync(ct).ConfigureAwait(false));
}
