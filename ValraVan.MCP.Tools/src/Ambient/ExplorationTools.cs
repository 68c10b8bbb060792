/*
 * Exposes focus-exploration actions as MCP tools: staging an exploration, joining it, updating
 * cursors, deciding, reading status, and attaching or reading documents. Each method forwards its
 * arguments into a request record, mostly as raw strings such as JSON arrays and driver configs.
 * It then awaits the matching handler and converts the result with
 * SemanticToolResponse.FromResult. focus_status is the only tool that checks input itself: it
 * parses its optional timestamp before any handler call and returns an error string if parsing
 * fails. The class keeps only its seven readonly handlers, so any ordering between tools, such as
 * staging before joining, is up to the handlers.
 */
using System.ComponentModel;
using ValraVan.Application.Abstractions.Handlers;
using ValraVan.Application.Abstractions.Models;
using ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure;
using Microsoft.AspNetCore.Authorization;
using ModelContextProtocol.Server;

namespace ValraVan.MCP.Tools.McpTools.Ambient;

/// <summary>
/// MCP tools for focus exploration — multi-cursor task ownership with independent
/// agent exploration, boundary tracking, and scene-setter decision audit.
/// </summary>
[Authorize]
[McpServerToolType]
public class ExplorationTools
{
    /// <summary>
    /// Each handler backs exactly one tool. Writing an attachment (focus_attach) and reading
    /// attachments (focus_attachment) go through two separate handler types.
    /// </summary>
    private readonly IFocusStageCommandHandler _stageHandler;
    private readonly IFocusJoinCommandHandler _joinHandler;
    private readonly ICursorUpdateCommandHandler _updateHandler;
    private readonly IFocusDecideCommandHandler _decideHandler;
    private readonly IFocusStatusQueryHandler _statusHandler;
    private readonly IFocusAttachCommandHandler _attachHandler;
    private readonly IFocusAttachmentQueryHandler _attachmentQueryHandler;

    /// <summary>
    /// Every handler is null-checked here, so a missing one throws ArgumentNullException naming
    /// that parameter. This happens at construction, before any tool can run, instead of inside a
    /// later tool call.
    /// </summary>
    public ExplorationTools(
        IFocusStageCommandHandler stageHandler,
        IFocusJoinCommandHandler joinHandler,
        ICursorUpdateCommandHandler updateHandler,
        IFocusDecideCommandHandler decideHandler,
        IFocusStatusQueryHandler statusHandler,
        IFocusAttachCommandHandler attachHandler,
        IFocusAttachmentQueryHandler attachmentQueryHandler)
    {
        _stageHandler = stageHandler
            ?? throw new ArgumentNullException(nameof(stageHandler));
        _joinHandler = joinHandler
            ?? throw new ArgumentNullException(nameof(joinHandler));
        _updateHandler = updateHandler
            ?? throw new ArgumentNullException(nameof(updateHandler));
        _decideHandler = decideHandler
            ?? throw new ArgumentNullException(nameof(decideHandler));
        _statusHandler = statusHandler
            ?? throw new ArgumentNullException(nameof(statusHandler));
        _attachHandler = attachHandler
            ?? throw new ArgumentNullException(nameof(attachHandler));
        _attachmentQueryHandler = attachmentQueryHandler
            ?? throw new ArgumentNullException(nameof(attachmentQueryHandler));
    }

    [Authorize]
    [McpServerTool(Title = "FocusStage", ReadOnly = false)]
    [Description(@"Scene-setter creates a multi-cursor exploration with task assignments.

Transitions focus to Exploring mode, sets the scene-setter, and creates a task list
that explorer agents can claim via focus_join or cursor_update(op=claim_task).

Examples:
- focus_stage('my-focus', 'Investigate auth patterns', 'agent-opus', '[{""description"":""Review JWT flow""}]')
- focus_stage('perf-review', 'Profile hot paths', 'orchestrator', '[{""description"":""Check DB queries"",""expertise"":""database""}]')

Returns: FocusKey, Mode, TaskCount, DurationMs")]
    public async Task<string> focus_stage(
        [Description("Focus key to stage exploration on")] string focusKey,
        [Description("Description of the exploration focus")] string focusText,
        [Description("Agent ID of the scene-setter")] string agentId,
        [Description("JSON array of task objects [{description, expertise?, id?}]")] string tasks,
        [Description("Optional: JSON array or comma-separated list of agent IDs to invite")] string? inviteAgents = null)
    {
        // tasks and inviteAgents are handed over as the strings received. This method does not
        // check that tasks is valid JSON, or whether inviteAgents is a JSON array or a
        // comma-separated list. Any malformed-input handling is the stage handler's.
        var request = new FocusStageRequest(focusKey, focusText, agentId, tasks, inviteAgents);
        return SemanticToolResponse.FromResult(
            await _stageHandler.HandleAsync(request).ConfigureAwait(false));
    }

    [Authorize]
    [McpServerTool(Title = "FocusJoin", ReadOnly = false)]
    [Description(@"Explorer joins an active exploration, creating a cursor for tracking findings.

Validates the focus is in Exploring mode. Optionally claims a task atomically on join.
Pass a driver JSON config to spawn an autonomous agent cursor.
Returns the new cursor and list of available (unclaimed) tasks.

Examples:
- focus_join('my-focus', 'agent-sonnet-1', modelTier='Sonnet', expertise='security')
- focus_join('my-focus', 'agent-haiku-1', modelTier='Haiku', taskId='task-1')
- focus_join('my-focus', 'agent-auto-1', driver='{""providerId"":""claude"",""instruction"":""Explore auth patterns""}')

Returns: FocusKey, AgentId, Cursor, AvailableTasks, DurationMs")]
    public async Task<string> focus_join(
        [Description("Focus key to join")] string focusKey,
        [Description("Agent ID of the joining explorer")] string agentId,
        [Description("Model tier: Haiku|Sonnet|Opus")] string modelTier = "Sonnet",
        [Description("Optional: Area of expertise")] string? expertise = null,
        [Description("Optional: Task ID to claim on join")] string? taskId = null,
        [Description("Optional: JSON driver config to spawn an agent cursor ({providerId, instruction, maxToolCalls?, timeoutMs?, toolAllowlist?, triggeredBy?})")] string? driver = null)
    {
        // When modelTier is omitted it arrives with its default tier string, and it is not checked
        // against the listed tiers here. driver stays an unparsed JSON string, so whether a join
        // spawns an agent cursor is decided by the handler from that text.
        var request = new FocusJoinRequest(focusKey, agentId, modelTier, expertise, taskId, driver);
        return SemanticToolResponse.FromResult(
            await _joinHandler.HandleAsync(request).ConfigureAwait(false));
    }

    [McpServerTool(Title = "CursorUpdate", ReadOnly = false)]
    [Description(@"Update an exploration cursor with findings, votes, boundaries, or task claims.

Operations:
- finding: Report a discovery (requires content, optional findingId)
- vote: Vote on a finding (requires findingId, optional vote=up|down, ownerAgentId)
- boundary: Mark exploration boundary (requires area, optional boundaryStatus)
- claim_task: Claim an unclaimed task (requires taskId, uses distributed lock)
- complete_task: Mark a claimed task as completed (requires taskId, must be claimed by this agent)
- heartbeat: Update cursor liveness timestamp
- cancel: Cancel an agent-driven cursor (sets status to Cancelled, agent stops on next tool call)

Examples:
- cursor_update('my-focus', 'finding', 'agent-1', content='Found SQL injection in login')
- cursor_update('my-focus', 'vote', 'agent-2', findingId='f-abc', vote='up', ownerAgentId='agent-1')
- cursor_update('my-focus', 'boundary', 'agent-1', area='auth-module', boundaryStatus='Explored')
- cursor_update('my-focus', 'claim_task', 'agent-1', taskId='task-2')
- cursor_update('my-focus', 'complete_task', 'agent-1', taskId='task-2')
- cursor_update('my-focus', 'heartbeat', 'agent-1')
- cursor_update('my-focus', 'cancel', 'agent-auto-1')

Returns: FocusKey, Op, Status, DurationMs")]
    public async Task<string> cursor_update(
        [Description("Focus key")] string focusKey,
        [Description("Operation: finding|vote|boundary|claim_task|complete_task|heartbeat|cancel")] string op,
        [Description("Agent ID performing the update")] string agentId,
        [Description("Optional: Finding content (for finding op)")] string? content = null,
        [Description("Optional: Finding ID (for vote/finding ops)")] string? findingId = null,
        [Description("Optional: Owner agent ID of the finding (for vote op)")] string? ownerAgentId = null,
        [Description("Optional: Vote direction up|down (for vote op)")] string? vote = null,
        [Description("Optional: Boundary area name (for boundary op)")] string? area = null,
        [Description("Optional: Boundary status (for boundary op)")] string? boundaryStatus = null,
        [Description("Optional: Task ID (for claim_task op)")] string? taskId = null)
    {
        // All ten arguments go into one record whatever op is, so fields the chosen op does not
        // use, such as area on a vote, are still forwarded, usually as null. Matching op to its
        // required fields, and any check on op itself, is left to the update handler. Most
        // parameters are string? and passed positionally, so swapping two of them would still
        // compile.
        var request = new CursorUpdateRequest(focusKey, op, agentId, content, findingId,
            ownerAgentId, vote, area, boundaryStatus, taskId);
        return SemanticToolResponse.FromResult(
            await _updateHandler.HandleAsync(request).ConfigureAwait(false));
    }

    [Authorize]
    [McpServerTool(Title = "FocusDecide", ReadOnly = false)]
    [Description(@"Scene-setter reviews all findings, votes, and cursors, then commits the exploration.

Only the original scene-setter (from focus_stage) can call this.
Transitions mode from Exploring to Committed.

Examples:
- focus_decide('my-focus', 'agent-opus', 'Key finding: auth needs JWT refresh', acceptedFindings='[""f-1"",""f-2""]')
- focus_decide('perf-review', 'orchestrator', 'No critical issues found', dismissedFindings='[""f-3""]')

Returns: FocusKey, Status, Synthesis, AcceptedCount, DeferredCount, DismissedCount, DurationMs")]
    public async Task<string> focus_decide(
        [Description("Focus key")] string focusKey,
        [Description("Agent ID (must be the scene-setter)")] string agentId,
        [Description("Synthesis/summary of the exploration outcome")] string synthesis,
        [Description("Optional: JSON array of accepted finding IDs")] string? acceptedFindings = null,
        [Description("Optional: JSON array of deferred finding IDs")] string? deferredFindings = null,
        [Description("Optional: JSON array of dismissed finding IDs")] string? dismissedFindings = null)
    {
        // The scene-setter rule in the tool text is not checked here. agentId is forwarded, so
        // only the decide handler can compare it with the agent recorded at staging. The three
        // finding-id lists remain raw JSON strings, and any overlap between them is the handler's
        // concern.
        var request = new FocusDecideRequest(focusKey, agentId, synthesis,
            acceptedFindings, deferredFindings, dismissedFindings);
        return SemanticToolResponse.FromResult(
            await _decideHandler.HandleAsync(request).ConfigureAwait(false));
    }

    [McpServerTool(Title = "FocusStatus", ReadOnly = true)]
    [Description(@"Get the full status of a focus exploration.

Returns focus mode, scene-setter, task list, all cursors with their findings,
vote tallies, and recent audit log entries.

Examples:
- focus_status('my-focus') - Full status
- focus_status('my-focus', since='2026-03-06T12:00:00Z') - Changes since timestamp

Returns: FocusKey, Mode, SceneSetterId, Tasks, Cursors, VoteSummary, AuditCount, RecentAudit, DurationMs, ChangesSummary")]
    public async Task<string> focus_status(
        [Description("Focus key to query")] string focusKey,
        [Description("Optional: ISO 8601 timestamp — only return changes after this time (e.g., 2026-03-06T12:00:00Z)")] string? since = null)
    {
        // Stays null when no since value is given, so the request then carries no cutoff.
        DateTime? parsedSince = null;
        // Only null and "" skip parsing. A whitespace-only value reaches TryParse, fails, and
        // produces the format error.
        if (!string.IsNullOrEmpty(since))
        {
            // TryParse uses the current culture (null provider) together with RoundtripKind. A
            // trailing Z yields Kind Utc, a string with no zone yields Kind Unspecified, and an
            // explicit offset is converted to local time with Kind Local. Formats the current
            // culture accepts besides ISO 8601 also pass.
            if (!DateTime.TryParse(since, null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
            {
                // Returning here means an unparseable timestamp never reaches the status handler.
                // The message echoes the rejected input back to the caller.
                return SemanticToolResponse.Error($"Invalid 'since' format: '{since}'. Use ISO 8601 (e.g., 2026-03-06T12:00:00Z)");
            }
            parsedSince = parsed;
        }

        // At this point parsedSince is either null or a successfully parsed value; malformed input
        // never gets this far.
        var request = new FocusStatusRequest(focusKey, parsedSince);
        return SemanticToolResponse.FromResult(
            await _statusHandler.HandleAsync(request).ConfigureAwait(false));
    }

    [Authorize]
    [McpServerTool(Title = "FocusAttach", ReadOnly = false)]
    [Description(@"Attach a full-size named document to a focus (durable, downloadable; no 2000-char cap like remember/experiences). Retrieve via focus_attachment(op='list'|'get') or download from the returned DownloadUrl (GET /api/focus/{focusKey}/attachments/{name}, authenticated). Limit ~1MB per attachment — split larger content across files.

Examples:
- focus_attach('datalab-pantheon', '01_overview.md', '# Overview\n...markdown...')
- focus_attach('datalab-pantheon', 'doctypes.csv', 'a,b,c\n1,2,3', contentType='text/csv')

Returns: FocusKey, Name, ContentType, SizeBytes, DownloadUrl, DurationMs")]
    public async Task<string> focus_attach(
        [Description("Focus key to attach the document to")] string focusKey,
        [Description("File name within the focus (e.g. 01_overview.md)")] string name,
        [Description("Full document body (text)")] string content,
        [Description("Optional MIME type; inferred from the name extension when omitted")] string? contentType = null)
    {
        // content is passed whole. The size limit in the tool text, and inferring contentType from
        // the name's extension when it is null, both happen outside this method.
        var request = new FocusAttachRequest(focusKey, name, content, contentType);
        return SemanticToolResponse.FromResult(
            await _attachHandler.HandleAsync(request).ConfigureAwait(false));
    }

    [Authorize]
    [McpServerTool(Title = "FocusAttachment", ReadOnly = true)]
    [Description(@"Retrieve focus attachments. op='list' returns metadata + download URLs for every attachment on the focus; op='get' (with name) returns one attachment's full content.

Examples:
- focus_attachment('list', 'datalab-pantheon')
- focus_attachment('get', 'datalab-pantheon', '01_overview.md')

Returns: Op, FocusKey, Attachments[] (list) or Name/ContentType/Content (get), DurationMs")]
    public async Task<string> focus_attachment(
        [Description("Operation: list | get")] string op,
        [Description("Focus key to query")] string focusKey,
        [Description("Attachment name (required for op='get')")] string? name = null)
    {
        // op is forwarded unchecked, and name may be null even when op is 'get'. Dispatching
        // between list and get, and requiring a name, are left to the query handler.
        var request = new FocusAttachmentQueryRequest(op, focusKey, name);
        return SemanticToolResponse.FromResult(
            await _attachmentQueryHandler.HandleAsync(request).ConfigureAwait(false));
    }
}
