/*
 * Exposes four MCP tools for leader liveness, leader election, quorum voting and state
 * preservation on a focus, and each one is a thin adapter. A tool packs its arguments into a
 * request record, awaits the matching injected handler and turns the handler's result into a
 * string with SemanticToolResponse.FromResult. The four handlers, set once in the constructor, are
 * the only state the tools share. The descriptions imply an order of heartbeat, then election,
 * then quorum, then preserve, but this class does not check or enforce that order.
 */
using System.ComponentModel;
using ValraVan.Application.Abstractions.Handlers;
using ValraVan.Application.Abstractions.Models;
using ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure;
using Microsoft.AspNetCore.Authorization;
using ModelContextProtocol.Server;

namespace ValraVan.MCP.Tools.McpTools.Ambient;

/// <summary>
/// [Authorize] applies to every tool method in the class, and [McpServerToolType] lets the MCP
/// server find the [McpServerTool] methods below.
/// </summary>
[Authorize]
[McpServerToolType]
public class RaftTools
{
    /// <summary>
    /// Each handler is injected once and kept for the instance's lifetime, and each tool method
    /// below calls exactly one of them.
    /// </summary>
    private readonly IFocusHeartbeatCommandHandler _heartbeatHandler;
    private readonly IFocusElectCommandHandler _electHandler;
    private readonly IFocusQuorumCommandHandler _quorumHandler;
    private readonly IFocusPreserveCommandHandler _preserveHandler;

    public RaftTools(
        IFocusHeartbeatCommandHandler heartbeatHandler,
        IFocusElectCommandHandler electHandler,
        IFocusQuorumCommandHandler quorumHandler,
        IFocusPreserveCommandHandler preserveHandler)
    {
        // Each dependency is null-checked, so a missing registration fails at construction with
        // the parameter's name rather than later inside a tool call.
        _heartbeatHandler = heartbeatHandler ?? throw new ArgumentNullException(nameof(heartbeatHandler));
        _electHandler = electHandler ?? throw new ArgumentNullException(nameof(electHandler));
        _quorumHandler = quorumHandler ?? throw new ArgumentNullException(nameof(quorumHandler));
        _preserveHandler = preserveHandler ?? throw new ArgumentNullException(nameof(preserveHandler));
    }

    /// <summary>
    /// ReadOnly = false is an annotation hint that tells clients the tool changes state, and the
    /// Description text is what the client reads to decide how to call it.
    /// </summary>
    [McpServerTool(Title = "FocusHeartbeat", ReadOnly = false)]
    [Description("Write a liveness heartbeat for the current leader of an exploration.\r\n\r\nOnly the scene-setter (orchestrator) or elected temp leader can write heartbeats.\r\nExplorers monitor heartbeat staleness to detect orchestrator drop-off.\r\nDefault interval is 30 seconds; election triggers after 3 missed intervals (90s).\r\n\r\nExamples:\r\n- focus_heartbeat('my-focus', 'agent-opus')\r\n- focus_heartbeat('my-focus', 'agent-opus', intervalMs=15000)\r\n\r\nReturns: FocusKey, Status, DurationMs")]
    public async Task<string> focus_heartbeat(
        [Description("Focus key")]
        string focusKey,
        [Description("Agent ID of the leader writing heartbeat")]
        string agentId,
        [Description("Heartbeat interval in milliseconds (default: 30000)")]
        int intervalMs = 30_000)
    {
        // intervalMs is forwarded unchanged with no range check, so 0 or a negative value reaches
        // the handler as given, and an omitted value arrives as 30000.
        var request = new FocusHeartbeatRequest(focusKey, agentId, intervalMs);
        // ConfigureAwait(false) lets the continuation run without the captured context, and no
        // CancellationToken is passed from here.
        var result = await _heartbeatHandler.HandleAsync(request).ConfigureAwait(false);
        // FromResult turns the handler result into the string returned to the MCP client, and
        // every tool in this class ends the same way.
        return SemanticToolResponse.FromResult(result);
    }

    [McpServerTool(Title = "FocusElect", ReadOnly = false)]
    [Description("Check orchestrator heartbeat and trigger Raft leader election if stale.\r\n\r\nElection is deterministic — all agents compute the same result from cursor data:\r\n1. Rank by model capability: Opus > Sonnet > Haiku\r\n2. Within same tier: oldest cursor (most context) wins\r\n3. Tie-break: lexicographic AgentId\r\n\r\nIf heartbeat is healthy, returns without triggering election.\r\nIf already elected, returns the current temp leader.\r\n\r\nExamples:\r\n- focus_elect('my-focus', 'agent-sonnet-1')\r\n\r\nReturns: FocusKey, ElectionTriggered, TempLeaderId, LeaderTier, Reason, DurationMs")]
    public async Task<string> focus_elect(
        [Description("Focus key")]
        string focusKey,
        [Description("Agent ID requesting election check")]
        string agentId)
    {
        // Both parameters are required, with no defaults, and the election ranking described to
        // clients is computed by the handler rather than in this method.
        var request = new FocusElectRequest(focusKey, agentId);
        var result = await _electHandler.HandleAsync(request).ConfigureAwait(false);
        return SemanticToolResponse.FromResult(result);
    }

    [McpServerTool(Title = "FocusQuorum", ReadOnly = false)]
    [Description("Manage quorum voting for 'should we stop exploring and preserve state?'\r\n\r\nOperations:\r\n- call: Temp leader initiates quorum (auto-votes StopAndPreserve)\r\n- vote: Explorer submits vote (StopAndPreserve or ContinueExploring)\r\n- tally: Check if majority reached, finalize quorum result\r\n\r\nMajority wins. Temp leader's auto-vote breaks ties toward StopAndPreserve (conservative).\r\nIf ContinueExploring wins, explorers continue for one more bounded interval.\r\n\r\nExamples:\r\n- focus_quorum('my-focus', 'temp-leader', op='call')\r\n- focus_quorum('my-focus', 'agent-haiku-1', op='vote', vote='StopAndPreserve')\r\n- focus_quorum('my-focus', 'temp-leader', op='tally')\r\n\r\nReturns: FocusKey, Op, Status, Votes, QuorumReached, QuorumResult, DurationMs")]
    public async Task<string> focus_quorum(
        [Description("Focus key")]
        string focusKey,
        [Description("Agent ID")]
        string agentId,
        [Description("Operation: call|vote|tally")]
        string op,
        [Description("Optional: Vote choice (for vote op): StopAndPreserve|ContinueExploring")]
        string? vote = null)
    {
        // op and vote travel as raw strings, so an unknown op, or a vote sent with 'call' or
        // 'tally', is not rejected here; vote defaults to null for the operations that need none.
        var request = new FocusQuorumRequest(focusKey, agentId, op, vote);
        var result = await _quorumHandler.HandleAsync(request).ConfigureAwait(false);
        return SemanticToolResponse.FromResult(result);
    }

    [McpServerTool(Title = "FocusPreserve", ReadOnly = false)]
    [Description("Temp leader preserves exploration state and parks focus in AwaitingDecision.\r\n\r\nOnly the elected temp leader can call this. Transitions mode from Exploring to\r\nAwaitingDecision. The handoff summary describes what was found, what's incomplete,\r\nand what decisions the returning orchestrator needs to make.\r\n\r\nThe temp leader explicitly cannot: commit the focus, dismiss findings, expand scope,\r\nor start new exploration tasks. Preserve is the safe landing — decisions are deferred\r\nto the orchestrator.\r\n\r\nExamples:\r\n- focus_preserve('my-focus', 'agent-sonnet-1', 'Exploration ~70% complete. JWT findings solid. Session mgmt partially explored.')\r\n\r\nReturns: FocusKey, Status, Mode, DurationMs")]
    public async Task<string> focus_preserve(
        [Description("Focus key")]
        string focusKey,
        [Description("Agent ID (must be the temp leader)")]
        string agentId,
        [Description("Handoff summary for the returning orchestrator")]
        string handoffSummary)
    {
        // The handoff summary is free text with no length or emptiness check, and this method does
        // not check whether agentId really is the temp leader.
        var request = new FocusPreserveRequest(focusKey, agentId, handoffSummary);
        var result = await _preserveHandler.HandleAsync(request).ConfigureAwait(false);
        return SemanticToolResponse.FromResult(result);
    }
}
