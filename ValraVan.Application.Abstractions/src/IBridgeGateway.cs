/*
 * Outbound calls toward bridge agents: four sends that complete without a result, plus one plugin
 * operation call that returns a BridgePluginResult.
 */
namespace ValraVan.Application.Abstractions;

/// <summary>
/// Sends messages to agents connected through a bridge and runs plugin operations on a bridge.
/// </summary>
public interface IBridgeGateway
{
    Task SendInviteAsync(string agentId, string focusKey, string invitedBy, CancellationToken ct = default);
    Task SendAssignTaskAsync(string agentId, string taskId, string instruction, string focusKey = null, CancellationToken ct = default);
    /// <summary>
    /// requestId and replyTo are optional and default to null, as does focusKey.
    /// </summary>
    Task SendPromptAsync(string agentId, string prompt, string focusKey = null, string requestId = null, string replyTo = null, CancellationToken ct = default);
    Task SendConfigUpdateAsync(string agentId, AgentConfigOverride configOverride, CancellationToken ct = default);

    /// <summary>
    /// Operation parameters travel as one JSON string; connectionRef and targetBridgeId default to
    /// null when the caller pins neither a connection nor a bridge.
    /// </summary>
    Task<BridgePluginResult> ExecutePluginOpOnBridgeAsync(
        string userId,
        string plugin,
        string operation,
        string paramsJson,
        string connectionRef = null,
        string targetBridgeId = null,
        CancellationToken ct = default);
}
