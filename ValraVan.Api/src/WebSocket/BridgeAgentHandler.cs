/*
 * Handles a bridge connection's JSON messages for agents: it registers them with IAgentRegistry,
 * records heartbeats, applies online or offline status, marks agents offline on disconnect and
 * releases credit-ledger leases. Registration fills two per-connection maps, RegisteredAgentIds
 * and AgentNameToUid. Heartbeat and status handling read those maps, so an agent must register
 * before it receives either. Registry and ledger calls sit in try/catch blocks, so their failures
 * are logged as warnings and not thrown. The credit ledger is optional; without it, lease release
 * is skipped but the agent is still marked available.
 */
using System.Text.Json;
using ValraVan.Application.Abstractions;
using Microsoft.Extensions.Logging;

namespace ValraVan.Api.WebSocket;

/// <summary>
/// Handles agent lifecycle messages from bridge: registration, heartbeat, status.
/// </summary>
internal sealed class BridgeAgentHandler
{
    private readonly IAgentRegistry _agentRegistry;
    /// <summary>
    /// When null, ReleaseLeaseForAgentAsync skips lease release and the reclaim check.
    /// </summary>
    private readonly IAgentCreditLedger? _creditLedger;
    private readonly ILogger _logger;

    public BridgeAgentHandler(
        IAgentRegistry agentRegistry,
        IAgentCreditLedger? creditLedger,
        ILogger logger)
    {
        _agentRegistry = agentRegistry;
        _creditLedger = creditLedger;
        _logger = logger;
    }

    // ── Registration ────────────────────────────────────────────────────────

    public async Task HandleRegisterAgentsAsync(BridgeConnection connection, JsonElement root)
    {
        // A payload without "agents" is ignored. If "agents" is present but is not an array,
        // EnumerateArray throws outside the per-agent try, and the exception reaches the caller.
        if (!root.TryGetProperty("agents", out var agents)) return;

        var workstationName = root.TryGetProperty("workstationName", out var wn)
            ? wn.GetString() ?? "" : "";

        foreach (var a in agents.EnumerateArray())
        {
            // Per-agent try: a malformed entry, such as one without "name", is logged and skipped,
            // and later entries still register.
            try
            {
                var name = a.GetProperty("name").GetString() ?? "";
                var uid = a.TryGetProperty("uid", out var u) ? u.GetString() : null; // bridge-persisted UID
                // kind falls back to "acp" both when the property is absent and when it is JSON
                // null.
                var kind = a.TryGetProperty("kind", out var k) ? k.GetString() ?? "acp" : "acp";

                var skills = new List<string>();
                if (a.TryGetProperty("skills", out var s))
                {
                    foreach (var sk in s.EnumerateArray())
                    {
                        var skStr = sk.GetString();
                        // JSON null entries are dropped from the skills list.
                        if (skStr is not null) skills.Add(skStr);
                    }
                }

                // Bridge identity: prefer the bridge's stable id, else the connection Id.
                // The display name falls back to the workstation name or a short id.
                var bridgeId = !string.IsNullOrEmpty(connection.BridgeId)
                    ? connection.BridgeId : connection.Id;
                // Example: bridgeId "a1b2c3d4e5f6" with no workstation name gives bridgeName
                // "a1b2c3d4". An id of 8 characters or fewer is used whole.
                var bridgeName = !string.IsNullOrWhiteSpace(workstationName)
                    ? workstationName
                    : (bridgeId.Length > 8 ? bridgeId[..8] : bridgeId);

                var reg = new AgentRegistration
                {
                    Uid = uid,
                    UserId = connection.UserId,
                    Name = name,
                    WorkstationName = workstationName,
                    BridgeId = bridgeId,
                    BridgeName = bridgeName,
                    Kind = kind,
                    Skills = skills,
                    MaxConcurrency = 1,
                    Connection = new AgentConnectionInfo
                    {
                        AcpHost = a.TryGetProperty("acpHost", out var ah) ? ah.GetString() : null,
                        AcpPort = a.TryGetProperty("acpPort", out var ap) && ap.ValueKind == JsonValueKind.Number ? ap.GetInt32() : null,
                    },
                };

                var card = await _agentRegistry.RegisterAsync(reg);
                // TryAdd keeps one entry per agent id, so re-registering the same id changes
                // nothing. HandleHeartbeatAsync iterates these keys.
                connection.RegisteredAgentIds.TryAdd(card.AgentId, true);

                // Map the display name to the registered agent id.
                connection.AgentNameToUid[name] = card.AgentId;

                _logger.LogInformation("Bridge {BridgeId} ({BridgeName}) registered agent {AgentId} (name={Name})",
                    bridgeId, bridgeName, card.AgentId, name);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to register agent from bridge {BridgeId}", connection.Id);
            }
        }
    }

    // ── Heartbeat ───────────────────────────────────────────────────────────

    public async Task HandleHeartbeatAsync(BridgeConnection connection)
    {
        // The timestamp is set before the per-agent calls, so it updates even when every registry
        // call fails.
        connection.LastHeartbeat = DateTime.UtcNow;

        // Update last-seen for each registered agent
        foreach (var agentId in connection.RegisteredAgentIds.Keys)
        {
            // Each agent has its own try, so one failure does not skip the rest.
            try { await _agentRegistry.RecordHeartbeatAsync(agentId); }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to record heartbeat for {AgentId}", agentId);
            }
        }
    }

    // ── Status ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Update a registered agent's online/offline status as reported by the bridge.
    /// </summary>
    public async Task HandleAgentStatusAsync(BridgeConnection connection, JsonElement root)
    {
        var agentName = root.TryGetProperty("agentName", out var n) ? n.GetString() : null;
        var status = root.TryGetProperty("status", out var s) ? s.GetString() : null;
        // Both fields are required; a message missing either one is dropped without a log entry.
        if (agentName is null || status is null) return;

        var agentId = ResolveAgentId(connection, agentName);
        if (string.IsNullOrEmpty(agentId))
        {
            _logger.LogDebug("Unknown agent name '{AgentName}' from bridge {BridgeId}",
                agentName, connection.Id);
            return;
        }

        // The comparison is exact and case-sensitive. Any value other than "online", such as
        // "Online" or "busy", becomes Offline.
        var agentStatus = status == "online" ? AgentStatus.Online : AgentStatus.Offline;

        try
        {
            await _agentRegistry.UpdateStatusAsync(agentId, agentStatus);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to update agent status for {AgentId}", agentId);
        }
    }

    // ── Disconnect cleanup ───────────────────────────────────────────────────

    public async Task MarkOfflineAsync(string agentId)
    {
        try
        {
            // Disconnect means the agent is unreachable.
            await _agentRegistry.UpdateStatusAsync(agentId, AgentStatus.Offline);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to mark agent {AgentId} offline on bridge disconnect", agentId);
        }
    }

    /// <summary>
    /// Called when a bridge agent reports availability after task completion.
    /// Releases the pool lease and marks the agent available.
    /// </summary>
    public async Task ReleaseLeaseForAgentAsync(string agentId, string userId)
    {
        try
        {
            if (_creditLedger is not null)
            {
                // A null lease id means no lease is held, so release and the reclaim check are
                // both skipped.
                var leaseId = await _creditLedger.GetLeaseIdByAgentAsync(agentId);
                if (leaseId is not null)
                {
                    await _creditLedger.ReleaseLeaseAsync(leaseId, userId);
                    _logger.LogInformation("Released pool lease {LeaseId} for agent {AgentId}", leaseId, agentId);

                    // Check if the agent was reclaimed while the task ran.
                    var reclaimedBy = await _creditLedger.CheckAndClearReclaimAsync(agentId);
                    if (reclaimedBy is not null)
                    {
                        _logger.LogInformation("Agent {AgentId} reclaimed by owner {OwnerId} after bridge task", agentId, reclaimedBy);
                    }
                }
            }
            // This runs with or without a ledger or a lease. It is skipped when an earlier ledger
            // call throws, because it shares the same try.
            await _agentRegistry.SetAvailableAsync(agentId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to release lease/mark available for agent {AgentId}", agentId);
        }
    }

    // ── Helpers ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Resolve an agent display name to its registered agent id within a bridge connection.
    /// </summary>
    internal static string? ResolveAgentId(BridgeConnection connection, string agentName)
    {
        // An empty name or a miss returns null, which HandleAgentStatusAsync treats as an unknown
        // agent.
        if (string.IsNullOrEmpty(agentName)) return null;
        return connection.AgentNameToUid.GetValueOrDefault(agentName);
    }
}
