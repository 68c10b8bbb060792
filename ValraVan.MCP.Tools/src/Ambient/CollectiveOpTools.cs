/*
 * Exposes five collective-operation actions as MCP tools. Each method packs its arguments into a
 * request record, awaits the matching command handler, and returns the handler's result as a
 * string through SemanticToolResponse.FromResult. The class holds no state beyond the injected
 * handlers, so the tools share nothing between calls and impose no call order of their own. Any
 * lifecycle rule, such as needing an operation id from launch before approve, status, close or
 * re-elect, has to live in the handlers. The class-level [Authorize] and [McpServerToolType]
 * attributes mark the class for authorization and for discovery as a tool container.
 */
using System.ComponentModel;
using ValraVan.MCP.Tools.McpTools.Ambient.Commands;
using ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure;
using Microsoft.AspNetCore.Authorization;
using ModelContextProtocol.Server;

namespace ValraVan.MCP.Tools.McpTools.Ambient;

/// <summary>
/// MCP tools for collective operations — launch, approve, status query, close, and re-elect.
/// Each tool is a thin wrapper that delegates to focused command handlers.
/// </summary>
[Authorize]
[McpServerToolType]
public sealed class CollectiveOpTools
{
    /// <summary>
    /// Each of the five tools has its own handler, and each handler is used by exactly one method
    /// below. The fields are readonly, so a handler is never swapped after construction.
    /// </summary>
    private readonly ICollectiveOpLaunchCommandHandler          _launch;
    private readonly ICollectiveOpApproveCommandHandler         _approve;
    private readonly ICollectiveOpStatusCommandHandler          _status;
    private readonly ICollectiveOpCloseCommandHandler           _close;
    private readonly ICollectiveOpReElectCommandHandler         _reelect;

    /// <summary>
    /// Takes one handler per tool and stores each one unchanged. This class adds no wrapping or
    /// validation around the handlers.
    /// </summary>
    public CollectiveOpTools(
        ICollectiveOpLaunchCommandHandler   launch,
        ICollectiveOpApproveCommandHandler  approve,
        ICollectiveOpStatusCommandHandler   status,
        ICollectiveOpCloseCommandHandler    close,
        ICollectiveOpReElectCommandHandler  reelect)
    {
        _launch   = launch;
        _approve  = approve;
        _status   = status;
        _close    = close;
        _reelect  = reelect;
    }

    // ---------------------------------------------------------------------------
    // collective_op_launch
    // ---------------------------------------------------------------------------

    [McpServerTool(Title = "CollectiveOpLaunch", ReadOnly = false)]
    [Description(@"Launch a collective operation: elect a cohort of members for a scheme's transition and open
a coordinated bulk action. The election predicate (same dialect as guards/inbox rules) filters candidates;
omit it to elect all. The operation is persisted and approvals drain it incrementally.

Args:
- schemeId / transition: the lifecycle scheme + transition to mass-apply
- targetPredicate (optional): goal predicate — the operation is 'GoalReached' when this fraction of members satisfy it
- threshold (optional, default 1.0): fraction of members that must satisfy the target predicate to reach the goal
- deadline (optional): ISO-8601 datetime after which the goal SLA is breached
- owner (optional): the goal owner (for SLA notification routing)
- electionPredicate (optional): election filter, e.g. 'status == ""draft"" && category == ""shoes""'
- mode (optional): 'snapshot' (default) or 'standing'
- policy (optional): 'skip-failed' (default) or 'mandate-all'

Returns: operationId, status, total elected, achieved/diverged/failed counts, achievedFraction.")]
    public async Task<string> collective_op_launch(
        [Description("Lifecycle scheme id, e.g. 'plm-product-publish'")] string schemeId,
        [Description("Transition name to mass-apply")]                   string transition,
        [Description("Optional goal predicate; members satisfying this are counted as achieved")] string? targetPredicate = null,
        [Description("Optional completion threshold (0.0–1.0); default 1.0")] double threshold = 1.0,
        [Description("Optional SLA deadline (ISO-8601)")] DateTimeOffset? deadline = null,
        [Description("Optional goal owner for SLA routing")] string? owner = null,
        [Description("Optional election filter predicate; omit to elect all")] string? electionPredicate = null,
        [Description("Optional 'snapshot' (default) or 'standing'")] string? mode = null,
        [Description("Optional 'skip-failed' (default) or 'mandate-all'")] string? policy = null,
        CancellationToken ct = default)
    {
        // The record is built positionally, so the argument order must match
        // CollectiveOpLaunchRequest's constructor. Swapping targetPredicate and electionPredicate,
        // both string?, would still compile but would exchange the filter that elects members with
        // the predicate that counts achievement. threshold, mode and policy are passed exactly as
        // received, including the 1.0 default and null mode or policy. Range checks and default
        // choices are therefore left to the handler.
        var request = new CollectiveOpLaunchRequest(schemeId, transition, targetPredicate, threshold, deadline, owner, electionPredicate, mode, policy);
        // ConfigureAwait(false) lets the continuation resume on any thread, since nothing after
        // the await needs the caller's context. The tool's cancellation token is forwarded so the
        // handler can stop early.
        var result  = await _launch.HandleAsync(request, ct).ConfigureAwait(false);
        // FromResult turns the handler's result into the tool's string output. All five tools go
        // through this same conversion.
        return SemanticToolResponse.FromResult(result);
    }

    // ---------------------------------------------------------------------------
    // collective_op_approve
    // ---------------------------------------------------------------------------

    [McpServerTool(Title = "CollectiveOpApprove", ReadOnly = false)]
    [Description(@"Approve a chosen subset of a collective operation's pending members — they fan through the
transition; the rest stay pending (the operation drains incrementally). Re-approving a previously-failed
member retries it.

Args:
- operationId: the operation from collective_op_launch
- memberIds: the subset of elected member entity ids to approve now
- formInput (optional): a flat JSON object of shared form-field values for the transition

Returns: operationId, status, total, achieved, diverged, failed, achievedFraction.")]
    public async Task<string> collective_op_approve(
        [Description("Operation id from collective_op_launch")] string operationId,
        [Description("Member entity ids to approve now")]        string[] memberIds,
        [Description("Optional flat JSON object of shared form values")] string? formInput = null,
        CancellationToken ct = default)
    {
        // A null memberIds is replaced by an empty array, so the handler always receives a
        // non-null list. An empty list is still sent on, so whether approving nobody is acceptable
        // is decided downstream. formInput stays a raw JSON string and is not parsed by this
        // method.
        var request = new CollectiveOpApproveRequest(operationId, memberIds ?? Array.Empty<string>(), formInput);
        var result  = await _approve.HandleAsync(request, ct).ConfigureAwait(false);
        return SemanticToolResponse.FromResult(result);
    }

    // ---------------------------------------------------------------------------
    // collective_op_status
    // ---------------------------------------------------------------------------

    [McpServerTool(Title = "CollectiveOpStatus", ReadOnly = true)]
    [Description(@"Query the current status and goal-tracking metrics for a collective operation.
Re-evaluates the goal predicate for members that may have drifted since their last action.

Args:
- operationId: the operation id from collective_op_launch

Returns: operationId, status, total, achieved, diverged, failed, achievedFraction.")]
    public async Task<string> collective_op_status(
        [Description("Operation id from collective_op_launch")] string operationId,
        CancellationToken ct = default)
    {
        // Only the operation id is forwarded. ReadOnly = true is metadata advertised to clients,
        // and this method does nothing to enforce it.
        var request = new CollectiveOpStatusRequest(operationId);
        var result  = await _status.HandleAsync(request, ct).ConfigureAwait(false);
        return SemanticToolResponse.FromResult(result);
    }

    // ---------------------------------------------------------------------------
    // collective_op_close
    // ---------------------------------------------------------------------------

    [McpServerTool(Title = "CollectiveOpClose", ReadOnly = false)]
    [Description(@"Close a collective operation. Idempotent — closing an already-closed operation is a no-op.

Args:
- operationId: the operation id from collective_op_launch
- reason: the reason for closing (e.g. 'Goal achieved', 'Cancelled by operator')

Returns: operationId, status.")]
    public async Task<string> collective_op_close(
        [Description("Operation id from collective_op_launch")] string operationId,
        [Description("Reason for closing the operation")]       string  reason,
        CancellationToken ct = default)
    {
        // reason is passed through without an emptiness check. Handling of a repeat close on an
        // already-closed operation belongs to the close handler, not to this method.
        var request = new CollectiveOpCloseRequest(operationId, reason);
        var result  = await _close.HandleAsync(request, ct).ConfigureAwait(false);
        return SemanticToolResponse.FromResult(result);
    }

    // ---------------------------------------------------------------------------
    // collective_op_reelect
    // ---------------------------------------------------------------------------

    [McpServerTool(Title = "CollectiveOpReElect", ReadOnly = false)]
    [Description(@"Re-elect a STANDING collective operation: re-run its election predicate against the current
candidate set and update the member roster — newly-qualifying members flow in as pending, pending members that
no longer qualify flow out (already-acted-on members stay). Snapshot operations are refused.

Args:
- operationId: the standing operation id from collective_op_launch

Returns: operationId, status, total, achieved, diverged, failed, achievedFraction.")]
    public async Task<string> collective_op_reelect(
        [Description("Standing operation id from collective_op_launch")] string operationId,
        CancellationToken ct = default)
    {
        // Only the operation id is sent. Telling a standing operation from a snapshot one requires
        // the stored operation, so refusing snapshot operations can only happen in the re-elect
        // handler.
        var request = new CollectiveOpReElectRequest(operationId);
        var result  = await _reelect.HandleAsync(request, ct).ConfigureAwait(false);
        return SemanticToolResponse.FromResult(result);
    }
}
