using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Heartbeat;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using Microsoft.Extensions.Logging;

namespace ValraVan.Api.Services;

/// UI-facing fleet view — backs <see cref="IUiFleetService"/> by combining
/// the in-memory <see cref="IBridgeInspector"/> (live WebSocket sessions)
/// with the persisted <see cref="IAgentRegistry"/> (per-tenant agent rows).
/// Edge plugins come from the bridge plugin delivery store, annotated with
/// the current tenant's enablement.
public sealed class ServerFleetService : IUiFleetService
{
    private readonly IBridgeInspector _bridges;
    private readonly IAgentRegistry _agents;
    private readonly ILogger<ServerFleetService> _logger;
    private readonly ValraVan.Api.WebSocket.BridgePluginArtifactStore _delivery;
    private readonly ValraVan.Application.Abstractions.IEdgePluginEnablementStore _enablement;
    private readonly ValraVan.UI.Abstractions.IIdentityContext _identity;
    private readonly IUserBridgePinStore _pins;
    private static readonly TimeSpan HeartbeatStaleThreshold = TimeSpan.FromSeconds(60);

    public ServerFleetService(
        IBridgeInspector bridges,
        IAgentRegistry agents,
        ILogger<ServerFleetService> logger,
        ValraVan.Api.WebSocket.BridgePluginArtifactStore delivery,
        ValraVan.Application.Abstractions.IEdgePluginEnablementStore enablement,
        ValraVan.UI.Abstractions.IIdentityContext identity,
        IUserBridgePinStore pins)
    {
        _bridges = bridges;
        _agents = agents;
        _logger = logger;
        _delivery = delivery;
        _enablement = enablement;
        _identity = identity;
        _pins = pins;
    }

    public async Task<UiFleet> GetSnapshotAsync(string? userIdFilter = null, CancellationToken ct = default)
    {
        // Works on the inspector's in-memory snapshot of live bridge sessions, so only users with
        // a connected bridge are considered anywhere below.
        var bridgeSnapshots = _bridges.Snapshot();
        // A null or empty filter returns every bridge; otherwise the user ID match ignores case,
        // so "Alice" and "alice" select the same bridges.
        if (!string.IsNullOrEmpty(userIdFilter))
            bridgeSnapshots = bridgeSnapshots
                .Where(b => string.Equals(b.UserId, userIdFilter, StringComparison.OrdinalIgnoreCase))
                .ToList();

        // Fetch the persisted agent registry per user that owns a live bridge.
        var userIds = bridgeSnapshots.Select(b => b.UserId).Distinct(StringComparer.OrdinalIgnoreCase);
        // Keyed by AgentId ignoring case; if two users' rows share an AgentId, the later user's
        // card overwrites the earlier one.
        var registry = new Dictionary<string, AgentCard>(StringComparer.OrdinalIgnoreCase);
        foreach (var userId in userIds)
        {
            // A failed lookup only drops that user's agents. Their bridges then report fewer
            // children, which the readiness check flags as a claimed-versus-registry mismatch.
            try
            {
                var inUser = await _agents.GetByUserAsync(userId, ct);
                foreach (var a in inUser) registry[a.AgentId] = a;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Agent registry lookup failed for {UserId}", userId);
            }
        }

        // The same delivered edge-plugin catalogue is attached to every bridge.
        var edgePlugins = await ResolveEdgePluginsAsync(ct);

        // Bridges as parents — registered agents found in the registry become
        // the bridge's children; the rest of the registry is reported as orphans.
        var claimedAgentIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each bridge is built from snapshot fields plus its matched children; an agent ID
        // reported by two bridges is attached to both.
        var bridges = new List<UiFleetBridge>(bridgeSnapshots.Count);
        foreach (var b in bridgeSnapshots)
        {
            var childAgents = new List<UiFleetAgent>(b.RegisteredAgentIds.Count);
            foreach (var id in b.RegisteredAgentIds)
            {
                // IDs the bridge reports but the registry lacks are skipped here, not reported as
                // orphans; they surface only through the readiness count comparison.
                if (registry.TryGetValue(id, out var card))
                {
                    claimedAgentIds.Add(id);
                    childAgents.Add(MapAgent(card));
                }
            }
            bridges.Add(new UiFleetBridge(
                BridgeId: b.BridgeId,
                UserId: b.UserId,
                ConnectedAt: b.ConnectedAt,
                LastHeartbeat: b.LastHeartbeat,
                HasSigningKey: b.HasSigningKey,
                Readiness: ComputeBridgeReadiness(b, childAgents.Count),
                Agents: childAgents,
                Plugins: edgePlugins));
        }

        // Orphans are registry cards of the selected users that no selected bridge claimed. With a
        // user filter, cards claimed only by other users' bridges cannot appear, since those
        // users' rows were never fetched.
        var orphans = registry.Values.Where(a => !claimedAgentIds.Contains(a.AgentId));

        // The snapshot is stamped with the server's UTC time at the moment of assembly, after all
        // awaits have finished.
        return new UiFleet(bridges, orphans.Select(MapAgent).ToList(), DateTime.UtcNow);
    }

    /// <summary>
    /// Bridge-delivered edge plugins that have a name, annotated with whether
    /// the current tenant has them enabled. Falls back to every delivered
    /// plugin as "enabled" on enablement-row read failure so a DB blip doesn't
    /// hide the catalogue from operators.
    /// </summary>
    private async Task<IReadOnlyList<UiFleetEdgePlugin>> ResolveEdgePluginsAsync(CancellationToken ct)
    {
        var configured = _delivery.Configured;
        // With no delivered plugins, no enablement read is made at all.
        if (configured.Count == 0) return Array.Empty<UiFleetEdgePlugin>();

        // A missing tenant is queried as the empty string rather than skipping the lookup.
        var tenantId = _identity.TenantId ?? string.Empty;
        IReadOnlySet<string> disabled;
        try
        {
            disabled = await _enablement.GetDisabledAsync(tenantId, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Fleet: edge-plugin enablement read failed — showing all as enabled");
            // An empty set makes every named plugin report Enabled below.
            disabled = new HashSet<string>();
        }

        // Plugins with a null, empty or whitespace name are dropped, which is why the later Name
        // dereferences use the null-forgiving operator.
        return configured
            .Where(p => !string.IsNullOrWhiteSpace(p.Name))
            .Select(p => new UiFleetEdgePlugin(
                p.Name!,
                p.Operations.ToList(),
                Enabled: !disabled.Contains(p.Name!)))
            .ToList();
    }

    /// <summary>
    /// Produces a status plus the full list of human-readable issues. For example, a bridge without
    /// a signing key and with no agents is Blocked and lists two issues.
    /// </summary>
    private static UiFleetBridgeReadiness ComputeBridgeReadiness(BridgeSnapshot b, int reportedAgentCount)
    {
        var issues = new List<string>();
        // Blocked is never downgraded. Later checks raise the status only from Ready to Warn, but
        // every issue is still listed.
        var status = UiFleetReadinessStatus.Ready;

        // A missing signing key is the only check that sets Blocked.
        if (!b.HasSigningKey)
        {
            issues.Add("HMAC signing key not registered — server→bridge dispatch is rejected");
            status = UiFleetReadinessStatus.Blocked;
        }
        if (b.LastHeartbeat is null)
        {
            issues.Add("no heartbeat received yet");
            if (status == UiFleetReadinessStatus.Ready) status = UiFleetReadinessStatus.Warn;
        }
        else
        {
            // Treats LastHeartbeat as UTC. A heartbeat exactly 60s old is not stale. At 75s the
            // message reads "heartbeat 75s old (threshold 60s)" and the status becomes Warn.
            var elapsed = DateTime.UtcNow - b.LastHeartbeat.Value;
            if (elapsed > HeartbeatStaleThreshold)
            {
                issues.Add($"heartbeat {(int)elapsed.TotalSeconds}s old (threshold {HeartbeatStaleThreshold.TotalSeconds}s)");
                if (status == UiFleetReadinessStatus.Ready) status = UiFleetReadinessStatus.Warn;
            }
        }
        // An empty registration list and a partial match are exclusive cases, so a bridge reports
        // at most one agent-related issue.
        if (b.RegisteredAgentIds.Count == 0)
        {
            issues.Add("bridge connected but no agents registered yet");
            if (status == UiFleetReadinessStatus.Ready) status = UiFleetReadinessStatus.Warn;
        }
        else if (reportedAgentCount < b.RegisteredAgentIds.Count)
        {
            // Some reported IDs aren't in the registry.
            issues.Add($"bridge claims {b.RegisteredAgentIds.Count} agents, registry has {reportedAgentCount}");
            // For example, a bridge reporting three IDs of which two match registry cards yields
            // "bridge claims 3 agents, registry has 2" and Warn.
            if (status == UiFleetReadinessStatus.Ready) status = UiFleetReadinessStatus.Warn;
        }
        return new UiFleetBridgeReadiness(status, issues);
    }

    /// <summary>
    /// Flattens an AgentCard into the UI model, with defaults for missing parts: the bridge name
    /// falls back to the workstation name when empty, a null task list counts as 0, null skills
    /// become an empty list, and a null quota stays null.
    /// </summary>
    private static UiFleetAgent MapAgent(AgentCard a) => new(
        AgentId: a.AgentId,
        Name: a.Name,
        FriendlyName: a.FriendlyName,
        Kind: a.Kind,
        Role: a.Role.ToString(),
        Status: a.Status.ToString(),
        WorkstationName: a.WorkstationName,
        BridgeName: !string.IsNullOrEmpty(a.BridgeName) ? a.BridgeName : a.WorkstationName,
        TierWeight: a.TierWeight,
        Borrowable: a.Borrowable,
        BorrowableOverride: a.BorrowableOverride,
        CurrentTaskCount: a.CurrentTasks?.Count ?? 0,
        MaxConcurrency: a.MaxConcurrency,
        LastHeartbeat: a.LastHeartbeat,
        LastActiveAt: a.LastActiveAt,
        Skills: a.Skills?.ToList() ?? new List<string>(),
        Quota: a.UsageQuota is null ? null
            : new UiFleetAgentQuota(a.UsageQuota.RemainingCalls, a.UsageQuota.ResetAt, a.UsageQuota.AutoOptedOut));

    /// <summary>
    /// Reads the current user's pinned heartbeat agent. It returns None when tenant or user is
    /// unknown or nothing is pinned, and otherwise resolves the agent's display name and
    /// availability.
    /// </summary>
    public async Task<UiHeartbeatPin> GetPinAsync(CancellationToken ct = default)
    {
        var tenantId = _identity.TenantId;
        var userId = _identity.UserId;
        if (string.IsNullOrEmpty(tenantId) || string.IsNullOrEmpty(userId)) return UiHeartbeatPin.None;

        var agentId = await _pins.GetAsync(tenantId, userId, ct);
        if (string.IsNullOrEmpty(agentId)) return UiHeartbeatPin.None;

        // A missing or not-available agent keeps the pin but reports it as unavailable.
        var agent = await _agents.GetAsync(agentId, ct);
        // The display name prefers FriendlyName over Name. Online is true only when the card
        // exists and its status is exactly Available; any other status counts as offline.
        return new UiHeartbeatPin(
            AgentId: agentId,
            Name: agent?.FriendlyName ?? agent?.Name,
            Online: agent is not null && agent.Status == AgentStatus.Available);
    }

    /// <summary>
    /// Validates in a fixed order before writing: authentication, a non-blank ID, the agent's
    /// existence, then ownership. Only the Ok path touches the pin store.
    /// </summary>
    public async Task<UiHeartbeatPinResult> SetPinAsync(string agentId, CancellationToken ct = default)
    {
        var tenantId = _identity.TenantId;
        var userId = _identity.UserId;
        if (string.IsNullOrEmpty(tenantId) || string.IsNullOrEmpty(userId))
            return new UiHeartbeatPinResult(UiHeartbeatPinOutcome.NotAuthenticated, null, null);
        // A blank ID is answered as AgentNotFound without querying the registry.
        if (string.IsNullOrWhiteSpace(agentId))
            return new UiHeartbeatPinResult(UiHeartbeatPinOutcome.AgentNotFound, null, null);

        var card = await _agents.GetAsync(agentId, ct);
        if (card is null)
            return new UiHeartbeatPinResult(UiHeartbeatPinOutcome.AgentNotFound, null, null);
        // Ownership is compared case-sensitively, unlike the case-insensitive user matching in
        // GetSnapshotAsync.
        if (!string.Equals(card.UserId, userId, StringComparison.Ordinal))
            return new UiHeartbeatPinResult(UiHeartbeatPinOutcome.AgentNotOwned, null, null);

        // Overwrites any existing pin for this tenant and user; the result echoes the ID and the
        // same friendly-name-first display name used by GetPinAsync.
        await _pins.SetAsync(tenantId, userId, agentId, ct);
        return new UiHeartbeatPinResult(UiHeartbeatPinOutcome.Ok, agentId, card.FriendlyName ?? card.Name);
    }

    /// <summary>
    /// Not async: it returns the store's task directly, or an already completed task when tenant or
    /// user is missing, so an unauthenticated clear is a silent no-op.
    /// </summary>
    public Task ClearPinAsync(CancellationToken ct = default)
    {
        var tenantId = _identity.TenantId;
        var userId = _identity.UserId;
        if (string.IsNullOrEmpty(tenantId) || string.IsNullOrEmpty(userId))
            return Task.CompletedTask;
        return _pins.ClearAsync(tenantId, userId, ct);
    }
}
