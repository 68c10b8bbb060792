/*
 * Turns agent commands into messages pushed to a user's bridge, and turns plugin-operation replies
 * back into results. Each agent send method first looks the agent up in the registry; if none is
 * found it returns without sending and without reporting anything. A found agent is addressed by
 * its owning user id plus its agent id, and the payload's "type" field tells the bridge which
 * command it carries. Plugin operations go through the bridge handler and come back as JSON, which
 * ParsePluginResult maps to success or failure.
 */
using System.Text.Json;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Focus;

namespace ValraVan.Api.WebSocket;

public class BridgeGateway : IBridgeGateway
{
    private readonly BridgeHandler _bridgeHandler;
    private readonly IAgentRegistry _agentRegistry;

    public BridgeGateway(BridgeHandler bridgeHandler, IAgentRegistry agentRegistry)
    {
        _bridgeHandler = bridgeHandler;
        _agentRegistry = agentRegistry;
    }

    public async Task SendInviteAsync(string agentId, string focusKey, string invitedBy, CancellationToken ct = default)
    {
        var agent = await _agentRegistry.GetAsync(agentId, ct);
        if (agent is null) return;

        // Each invite gets a fresh requestId: a 32-character hex GUID with no dashes ("N" format).
        await _bridgeHandler.SendToAgentBridgeAsync(agent.UserId, agentId, new
        {
            type = "invite",
            agentName = agent.Name,
            agentId = agentId,
            focusKey = focusKey,
            invitedBy = invitedBy,
            requestId = Guid.NewGuid().ToString("N")
        });
    }

    public async Task SendAssignTaskAsync(string agentId, string taskId, string instruction, string? focusKey = null, CancellationToken ct = default)
    {
        var agent = await _agentRegistry.GetAsync(agentId, ct);
        if (agent is null) return;

        await _bridgeHandler.SendToAgentBridgeAsync(agent.UserId, agentId, new
        {
            type = "assign_task",
            agentName = agent.Name,
            agentId = agentId,
            taskId = taskId,
            instruction = instruction,
            focusKey = focusKey
        });
    }

    public async Task SendPromptAsync(string agentId, string prompt, string? focusKey = null, string? requestId = null, string? replyTo = null, CancellationToken ct = default)
    {
        var agent = await _agentRegistry.GetAsync(agentId, ct);
        if (agent is null) return;

        // The prompt is passed through FocusPromptNote.Prepend together with the focus key, and
        // the raw focusKey is also sent as its own field.
        var guardedPrompt = FocusPromptNote.Prepend(focusKey, prompt);

        // A requestId supplied by the caller is forwarded unchanged. A new GUID is generated only
        // when it is null.
        await _bridgeHandler.SendToAgentBridgeAsync(agent.UserId, agentId, new
        {
            type = "prompt_agent",
            agentName = agent.Name,
            agentId = agentId,
            prompt = guardedPrompt,
            focusKey = focusKey,
            replyTo = replyTo,
            requestId = requestId ?? Guid.NewGuid().ToString("N")
        });
    }

    public async Task SendConfigUpdateAsync(string agentId, AgentConfigOverride configOverride, CancellationToken ct = default)
    {
        var agent = await _agentRegistry.GetAsync(agentId, ct);
        if (agent is null) return;

        // A dictionary is used so that override fields left null are absent from the payload. For
        // example, an override with only Temperature = 0.2 sends type, agentName, agentId,
        // updateId and temperature.
        var payload = new Dictionary<string, object?>
        {
            ["type"] = "config_update",
            ["agentName"] = agent.Name,
            ["agentId"] = agentId,
            ["updateId"] = Guid.NewGuid().ToString("N"),
        };

        if (configOverride.Model is not null)
            payload["model"] = configOverride.Model;
        if (configOverride.MaxTokens is not null)
            payload["maxTokens"] = configOverride.MaxTokens.Value;
        if (configOverride.Temperature is not null)
            payload["temperature"] = configOverride.Temperature.Value;
        if (configOverride.SystemPrompt is not null)
            payload["systemPrompt"] = configOverride.SystemPrompt;
        if (configOverride.Skills is not null)
            payload["skills"] = configOverride.Skills;

        await _bridgeHandler.SendToAgentBridgeAsync(agent.UserId, agentId, payload);
    }

    public async Task<BridgePluginResult> ExecutePluginOpOnBridgeAsync(
        string userId,
        string plugin,
        string operation,
        string paramsJson,
        string? connectionRef = null,
        string? targetBridgeId = null,
        CancellationToken ct = default)
    {
        var result = await _bridgeHandler.ExecutePluginOpOnBridgeAsync(
            userId, plugin, operation, paramsJson, connectionRef, targetBridgeId, ct);

        // A null reply becomes BRIDGE_UNAVAILABLE. The connectionRef clause is added only when one
        // was given. For example, plugin "git", op "pull" and no ref give "No connected bridge
        // serves 'git/pull', or the op timed out."
        if (result is null)
        {
            return BridgePluginResult.Failed(
                "BRIDGE_UNAVAILABLE",
                $"No connected bridge serves '{plugin}/{operation}'{(connectionRef is null ? "" : $" for '{connectionRef}'")}, or the op timed out.");
        }

        return ParsePluginResult(result.Value);
    }

    /// <summary>Maps a bridge <c>plugin_result</c> message body onto a <see cref="BridgePluginResult"/>.</summary>
    public static BridgePluginResult ParsePluginResult(JsonElement root)
    {
        // A missing status counts as "error". The match is ordinal, so "OK" or "Ok" also fail. If
        // errorCode or errorMessage is absent or JSON null, the fixed defaults are used.
        var status = root.TryGetProperty("status", out var s) ? s.GetString() : "error";
        if (!string.Equals(status, "ok", StringComparison.Ordinal))
        {
            var errorCode = root.TryGetProperty("errorCode", out var ec) ? ec.GetString() : "BRIDGE_PLUGIN_ERROR";
            var errorMessage = root.TryGetProperty("errorMessage", out var em) ? em.GetString() : "Bridge plugin op failed.";
            return BridgePluginResult.Failed(errorCode ?? "BRIDGE_PLUGIN_ERROR", errorMessage ?? "Bridge plugin op failed.");
        }

        // resultJson is read only when it is a JSON string. If it is missing or of another kind, a
        // successful result carries an empty string.
        var resultJson = root.TryGetProperty("resultJson", out var rj) && rj.ValueKind == JsonValueKind.String
            ? rj.GetString()
            : null;
        return BridgePluginResult.Ok(resultJson ?? "");
    }
}
