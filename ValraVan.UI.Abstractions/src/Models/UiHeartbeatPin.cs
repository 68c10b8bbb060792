namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// A single heartbeat history selection result, consumed by the host.
/// </summary>
/// <remarks>
/// <see cref="None"/> represents an empty selection: no agent, no name, offline.
/// </remarks>
public sealed record UiHeartbeatPin(string? AgentId, string? Name, bool Online)
{
    /// <summary>
    /// Record equality is by value, so any null, null, offline pin equals this.
    /// </summary>
    public static readonly UiHeartbeatPin None = new(null, null, false);
}
