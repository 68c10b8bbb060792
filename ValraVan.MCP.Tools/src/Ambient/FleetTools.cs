/*
 * Exposes one MCP tool, fleet, that routes an op string to a handler for each operation. Each
 * handler checks its arguments, calls the agent registry, and returns either camel-case JSON
 * shaped as success=true plus an agent payload, or a SemanticToolResponse error string. The
 * registry is required. The bridge gateway and pool scheduler are optional, and only dispatch uses
 * them. Dispatch takes one of two routes: pool leasing followed by an optional bridge send, or
 * resolving a single online agent by exact ID or name@host and then sending over the bridge. The
 * class keeps no per-call state beyond the injected services.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Server;
using ValraVan.Application.Abstractions;
using ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure;
using ValraVan.SharedKernel;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;

namespace ValraVan.MCP.Tools.McpTools.Ambient;

/// <summary>
/// Agent fleet management tools — register/list agents, dispatch tasks.
/// The fleet is the collective's body: who's available, what they can do, how to reach them.
///
/// Operations:
/// - list: List registered agents with optional filters (user, skill)
/// - register: Register a new agent with capabilities
/// - unregister: Remove an agent from the fleet
/// - status: Get agent status and current tasks
/// - heartbeat: Record agent heartbeat
/// - dispatch: Send a task/instruction to a specific agent via bridge (requires bridge connection)
///            Resolves name@host addresses when bare names match multiple agents on different hosts.
///            With usePool=true, uses credit-based pool scheduling for agent selection+dispatch.
///
/// Examples:
///   fleet(op="list")
///   fleet(op="list", userId="jdoe")
///   fleet(op="register", userId="jdoe", name="claude-code", kind="mcp", skills="code-edit,refactor,test")
///   fleet(op="unregister", agentId="jdoe/claude-code", userId="jdoe")
///   fleet(op="status", agentId="jdoe/claude-code")
///   fleet(op="heartbeat", agentId="jdoe/claude-code")
///   fleet(op="dispatch", agentId="jdoe/copilot-cli", instruction="Review the auth module")
///   fleet(op="dispatch", agentId="claude-code@devbox.example", instruction="Review the auth module")
///   fleet(op="dispatch", instruction="Run tests", focusKey="sprint-10", usePool=true, minRole="Writer")
/// </summary>
[McpServerToolType]
[Authorize]
public class FleetTools
{
    /// <summary>
    /// Every operation reads or writes this registry. It is the only dependency the constructor
    /// refuses to accept as null.
    /// </summary>
    private readonly IAgentRegistry _registry;
    /// <summary>
    /// When this is null, direct dispatch returns an error. Pool dispatch still takes a lease but
    /// reports the status leased_no_bridge.
    /// </summary>
    private readonly IBridgeGateway? _bridgeGateway;
    /// <summary>
    /// When this is null, usePool=true is ignored and dispatch falls through to the direct path,
    /// which then requires agentId.
    /// </summary>
    private readonly IAgentPoolScheduler? _poolScheduler;
    /// <summary>
    /// Read only in pool dispatch, to take the caller's user ID from claims when no agentId is
    /// given.
    /// </summary>
    private readonly IHttpContextAccessor _httpContextAccessor;

    public FleetTools(
        IAgentRegistry registry,
        IHttpContextAccessor httpContextAccessor,
        IBridgeGateway? bridgeGateway = null,
        IAgentPoolScheduler? poolScheduler = null)
    {
        // The two required services throw on null. The two optional ones are stored as given, and
        // later code checks them for null.
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _httpContextAccessor = httpContextAccessor ?? throw new ArgumentNullException(nameof(httpContextAccessor));
        _bridgeGateway = bridgeGateway;
        _poolScheduler = poolScheduler;
    }

    [McpServerTool(Title = "Fleet", ReadOnly = false)]
    [Description("Manage the agent fleet: register agents, list available agents, update status, send heartbeats.\r\n\r\nOperations:\r\n- list: List registered agents (optional userId filter)\r\n- register: Register a new agent with the fleet\r\n- unregister: Remove an agent from the fleet\r\n- status: Get or update agent status\r\n- heartbeat: Record agent heartbeat to maintain online status\r\n- dispatch: Send a task/instruction to a bridge-connected agent\r\n\r\nAgent kinds: mcp (Claude Code/Desktop), acp (Copilot CLI/Kiro), api (direct API), a2a (remote A2A)\r\n\r\nExamples:\r\n- fleet(op='list') - List all available agents\r\n- fleet(op='list', userId='jdoe') - List user's agents\r\n- fleet(op='register', userId='jdoe', name='claude-code', kind='mcp', skills='code-edit,refactor,test')\r\n- fleet(op='unregister', agentId='jdoe/claude-code', userId='jdoe')\r\n- fleet(op='status', agentId='jdoe/claude-code') - Get status\r\n- fleet(op='heartbeat', agentId='jdoe/claude-code') - Record heartbeat\r\n- fleet(op='dispatch', agentId='jdoe/copilot-cli', instruction='Review the auth module')\r\n- fleet(op='dispatch', agentId='jdoe/copilot-cli', instruction='Analyze code', focusKey='my-focus') - with focus telemetry\r\n- fleet(op='dispatch', instruction='Run tests', focusKey='sprint-10', usePool=true, minRole='Writer') - pool-based dispatch\r\n\r\nReturns: Agent card(s), operation status")]
    public async Task<string> fleet(
        [Description("Operation: list|register|unregister|status|heartbeat|dispatch")] string op,
        [Description("Optional: Agent ID (for status/unregister/heartbeat/dispatch)")] string? agentId = null,
        [Description("Optional: User ID (for list filter or register)")] string? userId = null,
        [Description("Optional: Agent name (for register)")] string? name = null,
        [Description("Optional: Agent kind - mcp|acp|api|a2a (for register)")] string? kind = null,
        [Description("Optional: Comma-separated skills (for register)")] string? skills = null,
        [Description("Optional: Max concurrent tasks (for register, default 1)")] int? maxConcurrency = null,
        [Description("Optional: Skill to filter by (for list)")] string? skill = null,
        [Description("Optional: Instruction/prompt to send to agent (for dispatch)")] string? instruction = null,
        [Description("Optional: Task ID (for dispatch)")] string? taskId = null,
        [Description("Optional: Focus key to associate inference telemetry with (for dispatch)")] string? focusKey = null,
        [Description("Optional: Use pool scheduling for dispatch (credit-based, default false)")] bool usePool = false,
        [Description("Optional: Minimum capability role for pool dispatch - Executor|Writer|Thinker|Architect")] string? minRole = null)
    {
        // The op is matched case-insensitively. A null op produces a null switch value and lands
        // in default, whose message then shows empty quotes.
        switch (op?.ToLowerInvariant())
        {
            case "list":
                return await HandleListAsync(userId, skill).ConfigureAwait(false);

            case "register":
                return await HandleRegisterAsync(userId, name, kind, skills, maxConcurrency).ConfigureAwait(false);

            case "unregister":
                return await HandleUnregisterAsync(agentId, userId).ConfigureAwait(false);

            case "status":
                return await HandleStatusAsync(agentId).ConfigureAwait(false);

            case "heartbeat":
                return await HandleHeartbeatAsync(agentId).ConfigureAwait(false);

            case "dispatch":
                return await HandleDispatchAsync(agentId, instruction, taskId, focusKey, usePool, minRole).ConfigureAwait(false);

            default:
                return SemanticToolResponse.Error($"Unknown fleet operation '{op}'. Use: list|register|unregister|status|heartbeat|dispatch");
        }
    }

    // -------------------------------------------------------------------------
    // Operations
    // -------------------------------------------------------------------------

    private async Task<string> HandleListAsync(string? userId, string? skill)
    {
        IReadOnlyList<AgentCard> agents;

        // Filters are exclusive, and skill takes precedence. If both skill and userId are passed,
        // userId is ignored. If neither is passed, the registry's available agents are returned.
        if (!string.IsNullOrEmpty(skill))
        {
            agents = await _registry.GetBySkillAsync(skill).ConfigureAwait(false);
        }
        else if (!string.IsNullOrEmpty(userId))
        {
            agents = await _registry.GetByUserAsync(userId).ConfigureAwait(false);
        }
        else
        {
            agents = await _registry.GetAvailableAsync().ConfigureAwait(false);
        }

        // displayName joins name and bridge as name@bridge only when BridgeName is non-empty; for
        // example, "worker" on bridge "hostA" gives "worker@hostA". Here currentTasks is only a
        // count, whereas status returns the task details.
        return JsonSerializer.Serialize(new
        {
            success = true,
            agent = new
            {
                agents = agents.Select(a => new
                {
                    a.AgentId,
                    a.Name,
                    displayName = string.IsNullOrEmpty(a.BridgeName) ? a.Name : $"{a.Name}@{a.BridgeName}",
                    a.BridgeName,
                    a.BridgeId,
                    a.Kind,
                    status = a.Status.ToString(),
                    a.Skills,
                    a.MaxConcurrency,
                    currentTasks = a.CurrentTasks.Count,
                    a.LastHeartbeat,
                    a.LastActiveAt,
                }),
                count = agents.Count,
            },
        }, SafeJson.CamelCase);
    }

    private async Task<string> HandleRegisterAsync(string? userId, string? name, string? kind, string? skills, int? maxConcurrency)
    {
        // Whitespace-only values are rejected here, before any registry call.
        if (string.IsNullOrWhiteSpace(userId))
            return SemanticToolResponse.Error("userId is required for register");
        if (string.IsNullOrWhiteSpace(name))
            return SemanticToolResponse.Error("name is required for register");

        // Defaults are kind "api" and MaxConcurrency 1. Skills are split on commas, trimmed, and
        // emptied entries dropped, so " a, ,b " becomes ["a","b"]. A null or blank skills string
        // gives an empty list.
        var registration = new AgentRegistration
        {
            UserId = userId,
            Name = name,
            Kind = kind ?? "api",
            Skills = string.IsNullOrWhiteSpace(skills)
                ? new()
                : skills.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
            MaxConcurrency = maxConcurrency ?? 1,
        };

        // Only InvalidOperationException from the registry becomes an error response. Any other
        // exception reaches the caller.
        try
        {
            var card = await _registry.RegisterAsync(registration).ConfigureAwait(false);
            // The echoed card comes from the registry's return value, not from the registration
            // built above.
            return JsonSerializer.Serialize(new
            {
                success = true,
                agent = new
                {
                    card.AgentId, card.Name, card.Kind,
                    status = card.Status.ToString(),
                    card.Skills, card.MaxConcurrency,
                    card.RegisteredAt,
                },
            }, SafeJson.CamelCase);
        }
        catch (InvalidOperationException ex)
        {
            return SemanticToolResponse.Error(ex.Message);
        }
    }

    /// <summary>
    /// Both the agent ID and the requesting user ID are passed to the registry.
    /// </summary>
    private async Task<string> HandleUnregisterAsync(string? agentId, string? userId)
    {
        if (string.IsNullOrWhiteSpace(agentId))
            return SemanticToolResponse.Error("agentId is required for unregister");
        if (string.IsNullOrWhiteSpace(userId))
            return SemanticToolResponse.Error("userId is required for unregister");

        // UnauthorizedAccessException from the registry becomes an error response. Other
        // exceptions propagate.
        try
        {
            await _registry.UnregisterAsync(agentId, userId).ConfigureAwait(false);
            return JsonSerializer.Serialize(new { success = true, agent = new { agentId, status = "unregistered" } }, SafeJson.CamelCase);
        }
        catch (UnauthorizedAccessException ex)
        {
            return SemanticToolResponse.Error(ex.Message);
        }
    }

    private async Task<string> HandleStatusAsync(string? agentId)
    {
        if (string.IsNullOrWhiteSpace(agentId))
            return SemanticToolResponse.Error("agentId is required for status");

        // Lookup is by exact agent ID only. The name@host resolution used by dispatch does not
        // apply here.
        var card = await _registry.GetAsync(agentId).ConfigureAwait(false);
        if (card == null)
            return SemanticToolResponse.Error($"Agent '{agentId}' not found");

        // Returns the full card, including each current task's focus key, task ID and assignment
        // time, plus connection and metadata.
        return JsonSerializer.Serialize(new
        {
            success = true,
            agent = new
            {
                card.AgentId, card.Name,
                displayName = string.IsNullOrEmpty(card.BridgeName) ? card.Name : $"{card.Name}@{card.BridgeName}",
                card.BridgeName, card.BridgeId, card.Kind,
                status = card.Status.ToString(),
                card.Skills, card.MaxConcurrency,
                currentTasks = card.CurrentTasks.Select(t => new { t.FocusKey, t.TaskId, t.AssignedAt }),
                card.Connection,
                card.RegisteredAt, card.LastHeartbeat, card.LastActiveAt, card.Metadata,
            },
        }, SafeJson.CamelCase);
    }

    private async Task<string> HandleHeartbeatAsync(string? agentId)
    {
        if (string.IsNullOrWhiteSpace(agentId))
            return SemanticToolResponse.Error("agentId is required for heartbeat");

        await _registry.RecordHeartbeatAsync(agentId).ConfigureAwait(false);
        // The heartbeat time in the response is this server's UtcNow, read after the registry
        // call, not a value returned by the registry.
        return JsonSerializer.Serialize(new { success = true, agent = new { agentId, heartbeat = DateTime.UtcNow } }, SafeJson.CamelCase);
    }

    /// <summary>
    /// Dispatches a task to a specific agent via bridge, or via pool scheduler with usePool=true.
    /// </summary>
    private async Task<string> HandleDispatchAsync(string? agentId, string? instruction, string? taskId, string? focusKey, bool usePool = false, string? minRole = null)
    {
        // The pool path runs only when usePool is true and a scheduler is injected. In that path
        // agentId is optional.
        if (usePool && _poolScheduler != null)
        {
            if (string.IsNullOrWhiteSpace(instruction))
                return SemanticToolResponse.Error("instruction is required for dispatch");

            // minRole defaults to "Executor" and is parsed ignoring case, so "writer" matches
            // Writer. A value that does not parse, such as "Boss", becomes the enum's zero value.
            var roleParsed = Enum.TryParse<CapabilityRole>(minRole ?? "Executor", ignoreCase: true, out var parsedRole) ? (int)parsedRole : 0;
            // With an agentId, the lease user is that agent's owner, or "unknown" if no card is
            // found. The agentId only picks the user; it does not pick the agent. Without an
            // agentId, the NameIdentifier claim is tried first, then "sub", then "unknown".
            var userId = !string.IsNullOrEmpty(agentId) ? (await _registry.GetAsync(agentId).ConfigureAwait(false))?.UserId ?? "unknown" : _httpContextAccessor.HttpContext?.User?.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? _httpContextAccessor.HttpContext?.User?.FindFirst("sub")?.Value ?? "unknown";

            // A null focus key is sent to the scheduler as an empty string. The response below
            // still echoes the original null.
            var result = await _poolScheduler.RequestLeaseAsync(new LeaseRequest(
                UserId: userId,
                FocusKey: focusKey ?? "",
                MinRole: (CapabilityRole)roleParsed,
                TaskDescription: instruction)).ConfigureAwait(false);

            // A failed lease stops here, so the bridge is never contacted.
            if (!result.Success)
            {
                return SemanticToolResponse.Error($"Pool dispatch failed: {result.Error}");
            }

            // If bridge gateway available, dispatch task to the leased agent
            var status = "leased_no_bridge";
            // A successful lease with a null AgentId is still reported as success, with status
            // leased_no_bridge.
            if (_bridgeGateway != null && result.AgentId != null)
            {
                // The generated ID is "pool-" followed by 32 hex digits, because the Guid "N"
                // format has no hyphens.
                var assignTaskId = taskId ?? $"pool-{Guid.NewGuid():N}";
                await _bridgeGateway.SendAssignTaskAsync(result.AgentId, assignTaskId, instruction, focusKey).ConfigureAwait(false);
                status = "dispatched_via_pool";
            }

            // Returns the lease details from the scheduler result and the status chosen above.
            return JsonSerializer.Serialize(new
            {
                success = true,
                agent = new
                {
                    agentId = result.AgentId,
                    leaseId = result.LeaseId,
                    tierWeight = result.TierWeight,
                    creditsRemaining = result.CreditsRemaining,
                    task = instruction,
                    focusKey,
                    status,
                },
            }, SafeJson.CamelCase);
        }

        // These checks run in order, so a missing agentId is reported before a missing
        // instruction, and both before a missing bridge.
        if (string.IsNullOrWhiteSpace(agentId))
            return SemanticToolResponse.Error("agentId is required for dispatch");
        if (string.IsNullOrWhiteSpace(instruction))
            return SemanticToolResponse.Error("instruction is required for dispatch");
        if (_bridgeGateway == null)
            return SemanticToolResponse.Error("Bridge gateway not available");

        // Resolve agent: try exact ID first, then fallback to name@host lookup
        var card = await _registry.GetAsync(agentId).ConfigureAwait(false);
        // The fallback searches only the registry's available agents, not every registered agent.
        if (card == null)
        {
            // Try resolving by parsed name@host
            var allAgents = await _registry.GetAvailableAsync().ConfigureAwait(false);
            var namePart = agentId;
            var hostPart = "";
            // The split happens at the first '@', so "a@b@c" gives name "a" and host "b@c". With
            // no '@', the host stays empty and every agent with that name matches.
            var atIndex = agentId.IndexOf('@');
            if (atIndex >= 0)
            {
                namePart = agentId.Substring(0, atIndex);
                hostPart = agentId.Substring(atIndex + 1);
            }

            // Names are compared ordinal and case-insensitive. The host filter below accepts the
            // bridge name, the full bridge ID, or a prefix of the bridge ID.
            var matches = allAgents.Where(a =>
                a.Name.Equals(namePart, StringComparison.OrdinalIgnoreCase)).ToList();

            // If host bridge name or bridgeId provided, narrow to that host
            if (!string.IsNullOrEmpty(hostPart))
                matches = matches.Where(a =>
                    a.BridgeName.Equals(hostPart, StringComparison.OrdinalIgnoreCase) ||
                    a.BridgeId.Equals(hostPart, StringComparison.OrdinalIgnoreCase) ||
                    a.BridgeId.StartsWith(hostPart, StringComparison.OrdinalIgnoreCase)).ToList();

            // The message lists each match's BridgeName, or its AgentId when BridgeName is empty.
            // The suggested example uses the first match's BridgeName.
            if (matches.Count > 1)
            {
                // Ambiguous: return all matches so caller can pick
                return SemanticToolResponse.Error(
                    $"Ambiguous agent '{agentId}' — {matches.Count} agents named '{namePart}' on hosts: {string.Join(", ", matches.Select(a => string.IsNullOrEmpty(a.BridgeName) ? a.AgentId : a.BridgeName))}. " +
                    $"Target one with name@host (e.g. {namePart}@{matches[0].BridgeName}) or the exact agentId.");
            }

            // With zero matches the card stays null, and the caller gets "not found" with the
            // original string.
            card = matches.FirstOrDefault();
            // Replacing the name@host string with the registry ID makes the bridge send and the
            // response use the real ID.
            if (card != null) agentId = card.AgentId; // normalize to resolved agentId
        }

        if (card == null)
            return SemanticToolResponse.Error($"Agent '{agentId}' not found");
        // Agents that are found but not Online are rejected, and the error names their current
        // status.
        if (card.Status != AgentStatus.Online)
            return SemanticToolResponse.Error($"Agent '{agentId}' is {card.Status}, not Online");

        // The fallback ID uses the prefix "dispatch-", while pool dispatch uses "pool-".
        var dispatchTaskId = taskId ?? $"dispatch-{Guid.NewGuid():N}";

        // The send happens only after every check has passed. Exceptions from the gateway are not
        // caught here.
        await _bridgeGateway.SendAssignTaskAsync(agentId, dispatchTaskId, instruction, focusKey).ConfigureAwait(false);

        // displayName uses the same name@bridge rule as list and status. status is always
        // "dispatched" on this path.
        return JsonSerializer.Serialize(new
        {
            success = true,
            agent = new
            {
                agentId,
                displayName = string.IsNullOrEmpty(card.BridgeName) ? card.Name : $"{card.Name}@{card.BridgeName}",
                card.BridgeName,
                taskId = dispatchTaskId,
                task = instruction,
                focusKey,
                status = "dispatched",
            },
        }, SafeJson.CamelCase);
    }
}
