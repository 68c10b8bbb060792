/*
 * Provides seven MCP tools for inbox items: three read-only ones (list, get, timeline) and four
 * that change an item's state (ack, defer, resolve, reject). Each tool builds one request record
 * from its arguments and hands it to the one handler injected for that verb, passing the caller's
 * CancellationToken along. It then wraps the result with SemanticToolResponse.FromResult. The
 * class keeps no state beyond the handler references. Ids, timestamps and filter strings are
 * forwarded as raw strings, so parsing and validation are left to the handlers.
 */
using System.ComponentModel;
using ValraVan.MCP.Tools.McpTools.Ambient.Commands;
using ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure;
using Microsoft.AspNetCore.Authorization;
using ModelContextProtocol.Server;

namespace ValraVan.MCP.Tools.McpTools.Ambient;

/// <summary>
/// MCP parity for the inbox — the persisted push queue (User.PendingActions). Tool names
/// mirror the backend op-bus vocabulary's <c>inbox:*</c> capabilities: the semantic agent,
/// the MCP desk and the native UI all operate the same first-class rows via service-token +
/// tenant headers. Thin dispatchers; every verb goes through the same row-state guards and,
/// for resolve/reject, the same ApprovalGate as the UI and the REST surface.
/// </summary>
[Authorize]
[McpServerToolType]
public sealed class InboxTools(
    IInboxListCommandHandler listHandler,
    IInboxGetCommandHandler getHandler,
    IInboxTimelineCommandHandler timelineHandler,
    IInboxAckCommandHandler ackHandler,
    IInboxDeferCommandHandler deferHandler,
    IInboxResolveCommandHandler resolveHandler,
    IInboxRejectCommandHandler rejectHandler)
{
    /// <summary>
    /// Each handler is kept in its own readonly field, one per verb, so each tool method talks to
    /// exactly one handler and no handler is shared between verbs.
    /// </summary>
    private readonly IInboxListCommandHandler _listHandler = listHandler;
    private readonly IInboxGetCommandHandler _getHandler = getHandler;
    private readonly IInboxTimelineCommandHandler _timelineHandler = timelineHandler;
    private readonly IInboxAckCommandHandler _ackHandler = ackHandler;
    private readonly IInboxDeferCommandHandler _deferHandler = deferHandler;
    private readonly IInboxResolveCommandHandler _resolveHandler = resolveHandler;
    private readonly IInboxRejectCommandHandler _rejectHandler = rejectHandler;

    /// <summary>
    /// The status tokens listed here are forwarded as plain strings, so matching concrete states
    /// against synthetic tokens such as '_active' is left to the handler. The 200 cap stated in
    /// this description is not applied by this method, which forwards limit unchanged.
    /// </summary>
    [Description("List live inbox items for the calling user/tenant. Same rows the inbox UI shows. " +
        "Filters: status — a concrete state (pending, pending_approval, acknowledged, deferred, completed, " +
        "rejected) OR a synthetic token: '_active' = all non-terminal items (everything but completed/" +
        "rejected), 'escalated' = items escalated and still active, 'reopened' = items reopened and still active. " +
        "Also source (e.g. github, jira, heartbeat), priority, contentType. Default limit 10, cap 200.")]
    [McpServerTool(Title = "InboxList", ReadOnly = true)]
    public async Task<string> InboxList(
        string? status = null,
        string? source = null,
        string? priority = null,
        string? contentType = null,
        int limit = 10,
        CancellationToken ct = default)
    {
        // The cancellation token is passed to the handler, so a cancelled MCP call can stop the
        // lookup.
        var result = await _listHandler.HandleAsync(
            new InboxListRequest(status, source, priority, contentType, limit), ct).ConfigureAwait(false);
        return SemanticToolResponse.FromResult(result);
    }

    /// <summary>
    /// id is typed as string and is not parsed as a GUID here. A malformed id reaches the handler
    /// as is, and the error comes back in the handler's result.
    /// </summary>
    [Description("Full detail for one inbox item — the UI detail pane's payload. Use after inbox_list when you " +
        "need the content JSON, the aggregate key, or to check whether the item is workflow-bound " +
        "(workflowBound=true ⇒ lifecycle verbs are refused; the bound workflow drives the row). id is the " +
        "GUID from inbox_list. Returns status/priority/source/contentType/title/summary/content/aggregateKey/" +
        "correlationId/workflowBound/deferredUntil/expiresAt/occurrenceCount and more.")]
    [McpServerTool(Title = "InboxGet", ReadOnly = true)]
    public async Task<string> InboxGet(string id, CancellationToken ct = default)
    {
        var result = await _getHandler.HandleAsync(new InboxGetRequest(id), ct).ConfigureAwait(false);
        return SemanticToolResponse.FromResult(result);
    }

    /// <summary>
    /// limit defaults to 50 and, as in InboxList, is forwarded without clamping by this method.
    /// </summary>
    [Description("Children/activity timeline under an inbox aggregate head (e.g. 'INBOX-135, 9 children'), " +
        "newest-first — the UI's Timeline tab: webhook child events merged with local lifecycle activity " +
        "(kind 'gf.activity.*', isActivity=true). Entries marked isNewSinceSeen arrived after the head was " +
        "last acked. Flat (non-aggregate) items return an empty timeline. id is the head item's GUID from " +
        "inbox_list. Default limit 50, cap 100.")]
    [McpServerTool(Title = "InboxTimeline", ReadOnly = true)]
    public async Task<string> InboxTimeline(string id, int limit = 50, CancellationToken ct = default)
    {
        var result = await _timelineHandler.HandleAsync(new InboxTimelineRequest(id, limit), ct).ConfigureAwait(false);
        return SemanticToolResponse.FromResult(result);
    }

    /// <summary>
    /// The note is optional and is forwarded as null when omitted.
    /// </summary>
    [Description("Acknowledge ('I've seen this') an inbox item — non-terminal; the item leaves the unread set " +
        "but stays queryable and resurfaces on significant new activity (ack = seen). id is the GUID from " +
        "inbox_list. Optional note is recorded in the MCP audit trail. Fails honestly when the item is " +
        "workflow-bound or in a state that refuses the transition.")]
    [McpServerTool(Title = "InboxAck", ReadOnly = false)]
    public async Task<string> InboxAck(string id, string? note = null, CancellationToken ct = default)
    {
        var result = await _ackHandler.HandleAsync(new InboxAckRequest(id, note), ct).ConfigureAwait(false);
        return SemanticToolResponse.FromResult(result);
    }

    /// <summary>
    /// untilUtc is a required string, not a DateTime, so the ISO-8601 format in the description is
    /// not checked here. Parsing it and rejecting bad input happen in the defer handler.
    /// </summary>
    [Description("Defer (snooze) an inbox item until a later time — non-terminal 'not now'. untilUtc is an " +
        "ISO-8601 UTC timestamp (e.g. 2026-06-15T09:00:00Z); aggregate-backed items auto-resurface when it " +
        "elapses. Flat items defer with the note only (no snooze timer — same as the REST surface). Fails " +
        "honestly on workflow-bound or already-terminal items.")]
    [McpServerTool(Title = "InboxDefer", ReadOnly = false)]
    public async Task<string> InboxDefer(
        string id,
        string untilUtc,
        string? note = null,
        CancellationToken ct = default)
    {
        var result = await _deferHandler.HandleAsync(new InboxDeferRequest(id, untilUtc, note), ct).ConfigureAwait(false);
        return SemanticToolResponse.FromResult(result);
    }

    /// <summary>
    /// A null resolution is forwarded as null. The description states that it defaults to
    /// 'completed', and that default is applied outside this method.
    /// </summary>
    [Description("Resolve (complete) an inbox item — terminal. resolution: 'completed' (default) or " +
        "'rejected'. On aggregate-backed items this runs the full lifecycle (activity recorded; declarative " +
        "backflow may update the remote source, e.g. close the GitHub issue). Refused with " +
        "approval_required when an ApprovalGate rule matches and the caller is not an approver — same gate " +
        "as the UI. Fails honestly on workflow-bound or already-terminal items.")]
    [McpServerTool(Title = "InboxResolve", ReadOnly = false)]
    public async Task<string> InboxResolve(
        string id,
        string? resolution = null,
        string? note = null,
        CancellationToken ct = default)
    {
        var result = await _resolveHandler.HandleAsync(new InboxResolveRequest(id, resolution, note), ct).ConfigureAwait(false);
        return SemanticToolResponse.FromResult(result);
    }

    /// <summary>
    /// Reject has its own handler and request type instead of calling InboxResolve with 'rejected',
    /// so the two paths meet only inside their handlers.
    /// </summary>
    [Description("Reject an inbox item — terminal ('won't do'). Shorthand for resolving with resolution=rejected; " +
        "optional note records why. Subject to the same ApprovalGate as inbox_resolve (approval_required for " +
        "non-approvers) and fails honestly on workflow-bound or already-terminal items.")]
    [McpServerTool(Title = "InboxReject", ReadOnly = false)]
    public async Task<string> InboxReject(string id, string? note = null, CancellationToken ct = default)
    {
        var result = await _rejectHandler.HandleAsync(new InboxRejectRequest(id, note), ct).ConfigureAwait(false);
        return SemanticToolResponse.FromResult(result);
    }
}
