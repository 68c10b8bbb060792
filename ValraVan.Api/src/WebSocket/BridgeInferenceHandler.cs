using System.Diagnostics;
using System.Text.Json;
using Dispatch;
using Dispatch.IO;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Models;

namespace ValraVan.Api.WebSocket;

/// <summary>
/// Handles the bridge frames that report agent work: streamed inference events, prompt and task
/// results, and dispatch audit records.
/// </summary>
internal sealed class BridgeInferenceHandler
{
    private readonly IServiceProvider _serviceProvider;
    private readonly IGateway<FocusRealtimeEvent> _realtimeGateway;
    private readonly IInferenceEventBatcher _batcher;
    private readonly BridgeFocusHandler _focusHandler;
    private readonly BridgeAgentHandler _agentHandler;
    private readonly ILogger _logger;

    public BridgeInferenceHandler(
        IServiceProvider serviceProvider,
        IGateway<FocusRealtimeEvent> realtimeGateway,
        IInferenceEventBatcher batcher,
        BridgeFocusHandler focusHandler,
        BridgeAgentHandler agentHandler,
        ILogger logger)
    {
        _serviceProvider = serviceProvider;
        _realtimeGateway = realtimeGateway;
        _batcher = batcher;
        _focusHandler = focusHandler;
        _agentHandler = agentHandler;
        _logger = logger;
    }

    /// <summary>
    /// An agent on this bridge streamed an event for a focus. The event is recorded under the
    /// auto-agent cursor the physical agent drives there, when there is one.
    /// </summary>
    public Task HandleInferenceEventAsync(BridgeConnection connection, JsonElement root)
        => RecordAsync(connection, root, resolveCursor: true);

    /// <summary>An event from an agent's MCP session; it is recorded under the agent id the frame names.</summary>
    public Task HandleMcpInferenceEventAsync(BridgeConnection connection, JsonElement root)
        => RecordAsync(connection, root, resolveCursor: false);

    /// <summary>
    /// A <c>prompt_result</c> or <c>task_result</c>: publishes <see cref="PromptCompleted"/> (which
    /// wakes the waiting prompt through <see cref="BridgePromptCompletionListener"/>), completes a
    /// driven run's cursor, and frees the agent after a task.
    /// </summary>
    public async Task HandlePromptResultAsync(BridgeConnection connection, JsonElement root)
    {
        var agentId = ResolveAgent(connection, root);
        if (agentId is null)
        {
            _logger.LogWarning("Result from bridge {BridgeId} names no agent registered on it", connection.Id);
            return;
        }

        var status = Text(root, "status") ?? "Completed";
        var text = Text(root, "text") ?? Text(root, "result") ?? Text(root, "synthesis");
        var error = Text(root, "error");
        var requestId = Text(root, "requestId");
        var focusKey = Text(root, "focusKey");

        // The publisher is scoped (its routes resolve per scope), so each result gets a scope.
        using var scope = _serviceProvider.CreateScope();
        await scope.ServiceProvider.GetRequiredService<IPublisher>().PublishAsync(new PromptCompleted
        {
            AgentId = agentId,
            FocusKey = focusKey,
            ReplyTo = Text(root, "replyTo"),
            RequestId = requestId,
            Text = text,
            Status = status,
            Error = error,
        });

        // A driven run ("driver-{runId}") ends its cursor with the agent's synthesis or error.
        var taskId = Text(root, "taskId");
        if (focusKey is not null && taskId is not null && taskId.StartsWith("driver-", StringComparison.Ordinal))
        {
            var toolCalls = root.TryGetProperty("toolCallCount", out var tc) && tc.ValueKind == JsonValueKind.Number ? tc.GetInt32() : 0;
            await _focusHandler.CompleteAutoAgentCursorAsync(
                scope.ServiceProvider, focusKey, taskId["driver-".Length..], status.ToLowerInvariant(), text, error, toolCalls);
        }

        if (string.Equals(Text(root, "type"), "task_result", StringComparison.Ordinal))
            await _agentHandler.ReleaseLeaseForAgentAsync(agentId, connection.UserId);
    }

    /// <summary>A bridge's record of a dispatch it ran, appended to the focus audit trail.</summary>
    public async Task HandleDispatchAuditAsync(BridgeConnection connection, JsonElement root)
    {
        var focusKey = Text(root, "focusKey");
        var agentId = ResolveAgent(connection, root);
        if (focusKey is null || !FocusKeyValidator.IsValid(focusKey) || agentId is null)
        {
            _logger.LogDebug("dispatch_audit from bridge {BridgeId} without a valid focus or agent ignored", connection.Id);
            return;
        }

        using var scope = _serviceProvider.CreateScope();
        var audit = scope.ServiceProvider.GetRequiredService<IFocusAuditStore>();
        await audit.AppendAsync(focusKey, new FocusAuditEntry
        {
            AgentId = agentId,
            Action = $"bridge_dispatch:{Text(root, "action") ?? "unknown"}",
            Details = Text(root, "details"),
        });
    }

    private async Task RecordAsync(BridgeConnection connection, JsonElement root, bool resolveCursor)
    {
        var focusKey = Text(root, "focusKey");
        var agentId = resolveCursor ? ResolveAgent(connection, root) : Text(root, "agentId");
        var eventType = Text(root, "eventType");
        if (focusKey is null || !FocusKeyValidator.IsValid(focusKey) || agentId is null || eventType is null)
        {
            _logger.LogDebug("Inference event from bridge {BridgeId} without a valid focus, agent or event type ignored", connection.Id);
            return;
        }

        var runId = Text(root, "runId");
        using var scope = _serviceProvider.CreateScope();
        if (resolveCursor)
        {
            var cursors = scope.ServiceProvider.GetRequiredService<IFocusCursorStore>();
            agentId = await _focusHandler.ResolveAutoAgentCursorIdAsync(agentId, focusKey, cursors, Text(root, "taskId")) ?? agentId;
        }

        if (eventType == "text_delta")
        {
            _batcher.Buffer(focusKey, agentId, runId, Text(root, "text"));
            return;
        }

        // Buffered deltas go out first, so the stream keeps the order the agent produced.
        await _batcher.FlushAsync(focusKey, agentId, runId);

        var ambient = Activity.Current;
        var entry = new InferenceEventEntry
        {
            AgentId = agentId,
            EventType = eventType,
            ToolName = Text(root, "toolName"),
            ToolCallId = Text(root, "toolCallId"),
            Text = Text(root, "text"),
            Status = Text(root, "status"),
            DurationMs = root.TryGetProperty("durationMs", out var d) && d.ValueKind == JsonValueKind.Number ? d.GetInt32() : null,
            OtelTraceId = ambient?.TraceId.ToHexString(),
            OtelSpanId = ambient?.SpanId.ToHexString(),
        };

        var store = scope.ServiceProvider.GetRequiredService<IFocusInferenceStore>();
        await store.AppendAsync(focusKey, agentId, entry);
        if (runId is not null)
            await store.AppendToRunAsync(focusKey, agentId, runId, entry);
        await _realtimeGateway.RouteAsync(new FocusRealtimeEvent("inference_event", focusKey, new { }), CancellationToken.None);
    }

    /// <summary>The frame's agent, by id or by name, only when it is registered on this bridge.</summary>
    private static string? ResolveAgent(BridgeConnection connection, JsonElement root)
    {
        var agentId = Text(root, "agentId") ?? BridgeAgentHandler.ResolveAgentId(connection, Text(root, "agentName") ?? string.Empty);
        return agentId is not null && connection.RegisteredAgentIds.ContainsKey(agentId) ? agentId : null;
    }

    private static string? Text(JsonElement root, string name)
        => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(v.GetString()) ? v.GetString() : null;
}
