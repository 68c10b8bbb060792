/*
 * Exposes IAgentRegistry to UI callers. Both list queries await the registry and project each
 * AgentCard into a UiAgentCard through Map, while the two updates pass straight through to the
 * registry. Map turns current tasks into their task ids and the role into its string form, and it
 * narrows the agent status through MapStatus.
 */
using ValraVan.Application.Abstractions;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.Api.Services;

/// <summary>
/// Server-side implementation of <see cref="IUiAgentService"/> that delegates
/// to <see cref="IAgentRegistry"/>. Maps the Domain-libre AgentCard to the UI contract.
/// </summary>
public sealed class ServerAgentService : IUiAgentService
{
    private readonly IAgentRegistry _registry;

    public ServerAgentService(IAgentRegistry registry)
    {
        _registry = registry;
    }

    public async Task<IReadOnlyList<UiAgentCard>> GetByUserAsync(string userId, CancellationToken ct)
    {
        var cards = await _registry.GetByUserAsync(userId, ct);
        // ToList materialises the projection, so callers get a finished list rather than a lazy
        // sequence that would rerun Map on each enumeration.
        return cards.Select(Map).ToList();
    }

    public async Task<IReadOnlyList<UiAgentCard>> GetAvailableAsync(string userId, CancellationToken ct)
    {
        var cards = await _registry.GetAvailableAsync(userId, ct);
        return cards.Select(Map).ToList();
    }

    public Task UpdateFriendlyNameAsync(string agentId, string friendlyName, CancellationToken ct)
        => _registry.UpdateFriendlyNameAsync(agentId, friendlyName, ct);

    /// <summary>
    /// Only the borrowable flag comes from this call; usageQuota is passed as null with the
    /// null-forgiving operator.
    /// </summary>
    public Task UpdateBorrowableAsync(string agentId, bool borrowable, CancellationToken ct)
        => _registry.UpdateBorrowableAsync(agentId, borrowable, usageQuota: null!, ct: ct);

    /// <summary>
    /// BridgeName falls back to WorkstationName when it is null or empty; for example, a card with
    /// BridgeName "" and WorkstationName "ws-1" shows "ws-1".
    /// </summary>
    private static UiAgentCard Map(AgentCard a) => new()
    {
        AgentId = a.AgentId,
        Name = a.Name,
        FriendlyName = a.FriendlyName,
        WorkstationName = a.WorkstationName,
        BridgeName = !string.IsNullOrEmpty(a.BridgeName) ? a.BridgeName : a.WorkstationName,
        Kind = a.Kind,
        Status = MapStatus(a.Status),
        Role = a.Role.ToString(),
        Skills = a.Skills,
        MaxConcurrency = a.MaxConcurrency,
        CurrentTasks = a.CurrentTasks.Select(t => t.TaskId).ToList(),
        LastHeartbeat = a.LastHeartbeat,
        Borrowable = a.Borrowable,
        BorrowableOverride = a.BorrowableOverride
    };

    /// <summary>
    /// Available and Connected agents show as Online; any status without a UI counterpart shows
    /// as Offline until it is mapped here.
    /// </summary>
    private static UiAgentStatus MapStatus(AgentStatus s) => s switch
    {
        AgentStatus.Online or AgentStatus.Available or AgentStatus.Connected => UiAgentStatus.Online,
        AgentStatus.Busy => UiAgentStatus.Busy,
        AgentStatus.Degraded => UiAgentStatus.Degraded,
        AgentStatus.Retired => UiAgentStatus.Retired,
        _ => UiAgentStatus.Offline
    };
}
