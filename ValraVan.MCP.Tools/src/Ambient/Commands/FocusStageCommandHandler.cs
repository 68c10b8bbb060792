/*
 * Invites agents to a focus as part of the focus stage handler. The invite list is parsed as a
 * JSON array or a comma-separated string, and each ID is checked in the agent registry for
 * existence, Available status and spare capacity. Each agent that passes is notified through the
 * realtime and bridge gateways when they are present, then recorded in the audit store. The method
 * returns how many agents got through, and a failure for one agent never stops the rest.
 */
using System.Text.Json;
using Dispatch.IO;
using ValraVan.Coordination;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Handlers;
using ValraVan.Application.Abstractions.Models;
using ValraVan.Domain.Repositories;
using ValraVan.SharedKernel;
using Microsoft.Extensions.Logging;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>
/// Handler implementation for staging a focus scenario.
/// </summary>
public partial class FocusStageCommandHandler : IFocusStageCommandHandler
{
    private readonly IFocusRepository _focusRepository;
    private readonly IFocusAuditStore _auditStore;
    private readonly ILogger<FocusStageCommandHandler> _logger;
    private readonly IGateway<FocusRealtimeEvent>? _realtimeGateway;
    private readonly IDistributedLockManager? _lockManager;
    private readonly IAgentRegistry? _agentRegistry;
    private readonly IBridgeGateway? _bridgeGateway;
    private readonly ValraVan.Identity.Abstractions.IIdentityProvider? _identity;
    private readonly Microsoft.AspNetCore.Http.IHttpContextAccessor? _http;

    /// <summary>
    /// Only the focus repository, audit store and logger are required. The other six default to
    /// null, and the realtime and bridge gateways are used only when present.
    /// </summary>
    public FocusStageCommandHandler(
        IFocusRepository focusRepository,
        IFocusAuditStore auditStore,
        ILogger<FocusStageCommandHandler> logger,
        IGateway<FocusRealtimeEvent>? realtimeGateway = null,
        IDistributedLockManager? lockManager = null,
        IAgentRegistry? agentRegistry = null,
        IBridgeGateway? bridgeGateway = null,
        ValraVan.Identity.Abstractions.IIdentityProvider? identity = null,
        Microsoft.AspNetCore.Http.IHttpContextAccessor? http = null)
    {
        _focusRepository = focusRepository ?? throw new ArgumentNullException(nameof(focusRepository));
        _auditStore = auditStore ?? throw new ArgumentNullException(nameof(auditStore));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _realtimeGateway = realtimeGateway;
        _lockManager = lockManager;
        _agentRegistry = agentRegistry;
        _bridgeGateway = bridgeGateway;
        _identity = identity;
        _http = http;
    }

    /// <summary>
    /// Process inviteAgents by looking up agent cards and publishing invitation events.
    /// </summary>
    private async Task<int> ProcessAgentInvitationsAsync(
        string focusKey,
        string invitedBy,
        string inviteAgentsJson,
        CancellationToken ct)
    {
        // The input is first read as a JSON string array, for example ["agent-1","agent-2"]. If
        // that throws JsonException, it is split on commas with blanks dropped and entries
        // trimmed, so "agent-1, ,agent-2" also gives two IDs. JSON null deserializes to null and
        // becomes an empty list, so nothing is invited.
        List<string> inviteAgentIds;
        try
        {
            inviteAgentIds = JsonSerializer.Deserialize<List<string>>(inviteAgentsJson, SafeJson.CamelCase) ?? new List<string>();
        }
        catch (JsonException)
        {
            // Try comma-separated format: "agent-1, agent-2"
            inviteAgentIds = [.. inviteAgentsJson.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];
        }

        int invitedCount = 0;

        // IDs are not deduplicated, so an ID that appears twice is processed, and possibly
        // counted, twice.
        foreach (string agentId in inviteAgentIds)
        {
            // Each agent has its own try, so a registry, gateway or audit failure for one ID is
            // logged and the loop goes on to the next.
            try
            {
                // Look up agent card
                AgentCard? agentCard = await _agentRegistry!.GetAsync(agentId, ct).ConfigureAwait(false);

                if (agentCard is null)
                {
                    _logger.LogWarning("Cannot invite agent {AgentId}: not found in registry", agentId);
                    continue;
                }

                // Check if agent is available
                if (agentCard.Status != AgentStatus.Available)
                {
                    _logger.LogWarning("Cannot invite agent {AgentId}: status is {Status}",
                        agentId, agentCard.Status);
                    continue;
                }

                // Check if agent has capacity
                if (agentCard.CurrentTasks.Count >= agentCard.MaxConcurrency)
                {
                    // Reached when, for example, the agent has 3 current tasks and MaxConcurrency
                    // is 3; the agent is skipped without being notified.
                    _logger.LogWarning("Cannot invite agent {AgentId}: at max concurrency ({Max})",
                        agentId, agentCard.MaxConcurrency);
                    continue;
                }

                // Publish agent invitation event through the realtime gateway
                if (_realtimeGateway is not null)
                {
                    // The payload repeats the focus key as focusId and carries the inviter so
                    // subscribers can tell who sent the invitation.
                    await _realtimeGateway.RouteAsync(
                        new FocusRealtimeEvent(
                            Type: "agent_invited",
                            FocusKey: focusKey,
                            Payload: new
                            {
                                agentId,
                                invitedBy,
                                focusId = focusKey
                            }),
                        ct).ConfigureAwait(false);
                }

                // Send the invitation through the bridge gateway as well
                if (_bridgeGateway is not null)
                {
                    await _bridgeGateway.SendInviteAsync(agentId, focusKey, invitedBy, ct).ConfigureAwait(false);
                }

                // The count goes up only after both gateway sends finish. If the audit append that
                // follows throws, the agent stays counted and the failure is only logged.
                invitedCount++;
                _logger.LogInformation("Invited agent {AgentId} to focus {FocusKey}", agentId, focusKey);

                // Emit audit entry
                await _auditStore.AppendAsync(focusKey, new FocusAuditEntry
                {
                    AgentId = invitedBy,
                    Action = "agent_invited",
                    Details = $"Invited {agentId} to exploration"
                }, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to invite agent {AgentId}", agentId);
            }
        }

        return invitedCount;
    }
}
