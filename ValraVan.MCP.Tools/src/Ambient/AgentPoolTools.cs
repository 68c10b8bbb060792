/*
 * Exposes the agent pool as one MCP tool whose op string selects the operation; every parameter is
 * copied unchanged into a single AgentPoolRequest for the injected handler, and the Result comes
 * back through SemanticToolResponse.FromResult.
 */
using System.ComponentModel;
using Microsoft.AspNetCore.Authorization;
using ModelContextProtocol.Server;
using ValraVan.MCP.Tools.McpTools.Ambient.Commands;

namespace ValraVan.MCP.Tools.McpTools.Ambient;

/// <summary>MCP face of the compute-agent pool: lease, release, reclaim, credits, pool, policy.</summary>
[Authorize]
[McpServerToolType]
public sealed class AgentPoolTools(IAgentPoolCommandHandler handler)
{
    /// <summary>
    /// Nothing is validated here: which parameters an op needs and how an unknown op is answered
    /// are left to the handler. ReadOnly is false because lease, release and reclaim change pool
    /// state.
    /// </summary>
    [Description("Manage compute agents from the pool over a per-user credit budget.\n" +
                 "Ops: lease (userId, focusKey, minRole, preferredKind, taskDescription), release (leaseId, userId), " +
                 "reclaim (agentId, userId), credits (userId), pool, policy.\n" +
                 "Lease a worker only to run parallel subtasks and release it when done; check credits first.")]
    [McpServerTool(Title = "AgentPool", ReadOnly = false)]
    public async Task<string> agent_pool(
        [Description("lease | release | reclaim | credits | pool | policy")] string op,
        string? userId = null,
        string? focusKey = null,
        [Description("Minimum capability role for lease (default Executor)")] string? minRole = null,
        string? preferredKind = null,
        string? taskDescription = null,
        string? leaseId = null,
        string? agentId = null,
        CancellationToken ct = default)
        => SemanticToolResponse.FromResult(await handler.HandleAsync(
            new AgentPoolRequest(op, userId, focusKey, minRole, preferredKind, taskDescription, leaseId, agentId), ct)
            .ConfigureAwait(false));
}
