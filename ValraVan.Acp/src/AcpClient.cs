/*
 * Speaks JSON-RPC 2.0 to an ACP agent over one reader/writer pair from an IAcpTransport, with one
 * JSON object per line. ConnectAsync must run first because every other call uses the streams it
 * stores. The session id that the set and prompt calls take comes from NewSessionAsync. Every
 * outgoing message goes through SendRawAsync under one write lock and takes its id from a shared
 * counter. Reads take no lock: each call reads lines itself until it sees the response with its
 * own id. During a prompt, that read loop also answers the agent's permission requests and turns
 * session/update notifications into callbacks and a final result.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using ValraVan.SharedKernel;
using Microsoft.Extensions.Logging;

namespace ValraVan.Acp;

public class AcpClient : IAsyncDisposable
{
    private readonly IAcpTransport _transport;
    /// <summary>
    /// Decides which offered option, if any, answers a session/request_permission; the constructor
    /// uses AcpPermissionPolicy.Autopilot when none is given.
    /// </summary>
    private readonly AcpPermissionPolicy _permissions;
    /// <summary>
    /// Single-slot semaphore held for the write and flush of one message, so a permission reply
    /// sent from inside PromptAsync cannot interleave with another call's request line.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Null until ConnectAsync assigns it; every read in SendRequestAsync and PromptAsync goes
    /// through this one reader without a lock, so a line consumed by one call is never seen by
    /// another.
    /// </summary>
    private StreamReader _reader;
    private StreamWriter _writer;
    /// <summary>
    /// Last issued JSON-RPC id; starts at 0, so the first request gets id 1.
    /// </summary>
    private int _requestId;

    private readonly ILogger _logger;

    public AcpClient(IAcpTransport transport, ILogger logger, AcpPermissionPolicy? permissions = null)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _permissions = permissions ?? AcpPermissionPolicy.Autopilot;
    }

    public bool IsConnected => _transport.IsConnected;

    /// <summary>
    /// Atomic increment shared by SendRequestAsync and PromptAsync, so concurrent callers never get
    /// the same id; after int.MaxValue the value wraps to int.MinValue.
    /// </summary>
    public int NextRequestId()
    {
        return Interlocked.Increment(ref _requestId);
    }

    /// <summary>
    /// Stores the transport's streams for later reads and writes; until this completes, _reader and
    /// _writer are null.
    /// </summary>
    public async Task ConnectAsync(CancellationToken ct)
    {
        AcpStreams streams = await _transport.ConnectAsync(ct).ConfigureAwait(false);
        _reader = streams.Reader;
        _writer = streams.Writer;
        _logger.LogInformation("ACP client connected over {Transport}", _transport.Description);
    }

    /// <summary>
    /// Sends initialize as protocol version 1 with empty client capabilities. It throws a mapped
    /// AcpException if the agent answered with an error. It returns the result object, or null when
    /// the response has neither error nor result.
    /// </summary>
    public async Task<JsonElement?> InitializeAsync(CancellationToken ct)
    {
        JsonElement response = await SendRequestAsync("initialize", new
        {
            protocolVersion = 1,
            clientCapabilities = new { },
            clientInfo = new { name = "ValraVan-Bridge", title = "ValraVan Bridge", version = "1.0.0" }
        }, ct);

        // Check for ACP error response before accessing result
        if (response.TryGetProperty("error", out JsonElement acpError))
            throw MapAcpError(acpError, "initialize");

        if (response.TryGetProperty("result", out JsonElement result))
        {
            // Validate protocol version after successful error check
            if (result.TryGetProperty("protocolVersion", out JsonElement pvProp))
            {
                // A non-numeric protocolVersion becomes -1, so it is logged as a mismatch; a
                // missing protocolVersion produces no warning at all.
                int serverVersion = pvProp.ValueKind == JsonValueKind.Number ? pvProp.GetInt32() : -1;
                if (serverVersion != 1)
                {
                    _logger.LogWarning(
                        "ACP server protocol version {ServerVersion} differs from expected 1 — protocol mismatch may cause issues",
                        serverVersion);
                }
            }
            // The whole result element goes back to the caller, which InitializeAndIdentifyAsync
            // then searches for name and version.
            return result;
        }
        return null;
    }

    /// <summary>
    /// Initialize ACP and return the agent's identity (name and version) from the response.
    /// </summary>
    public async Task<AcpAgentIdentity> InitializeAndIdentifyAsync(CancellationToken ct)
    {
        // Any error response has already thrown inside InitializeAsync; null here means the agent
        // sent no result, which gives the fallback identity.
        JsonElement? initResult = await InitializeAsync(ct).ConfigureAwait(false);
        if (initResult == null)
            return new AcpAgentIdentity("unknown", "unknown");

        JsonElement el = initResult.Value;
        // ACP agents may return either a flat structure with name/version
        // at root, or a nested structure under agentInfo.
        JsonElement info = el.TryGetProperty("agentInfo", out JsonElement aiProp)
                           && aiProp.ValueKind == JsonValueKind.Object ? aiProp : el;
        // For example, {"agentInfo":{"name":"a","version":"2"}} yields ("a","2"); a name that is a
        // number or null yields "unknown".
        string name = info.TryGetProperty("name", out JsonElement nProp)
                      && nProp.ValueKind == JsonValueKind.String
            ? nProp.GetString() ?? "unknown" : "unknown";
        string version = info.TryGetProperty("version", out JsonElement vProp)
                         && vProp.ValueKind == JsonValueKind.String
            ? vProp.GetString() ?? "unknown" : "unknown";

        return new AcpAgentIdentity(name, version);
    }

    /// <summary>
    /// Creates a session rooted at cwd and collects the model and mode lists from the same
    /// response. It throws on an error response or a missing sessionId.
    /// </summary>
    public async Task<AcpSessionInfo> NewSessionAsync(string cwd, IReadOnlyList<AcpMcpServer> mcpServers, CancellationToken ct)
    {
        // A null mcpServers list is sent as an empty array, so the params always include the
        // field.
        JsonElement response = await SendRequestAsync("session/new", new
        {
            cwd,
            mcpServers = mcpServers?.Select(m => m.ToWire()).ToArray() ?? Array.Empty<object>()
        }, ct);

        if (response.TryGetProperty("error", out JsonElement acpError))
            throw MapAcpError(acpError, "session/new");

        // Both a missing result and a result without sessionId end up in the same exception.
        if (!response.TryGetProperty("result", out JsonElement result) ||
            !result.TryGetProperty("sessionId", out JsonElement sessionIdProp))
        {
            throw new InvalidOperationException("ACP session/new returned no sessionId");
        }

        // GetString throws InvalidOperationException when sessionId is present but is neither a
        // string nor null.
        AcpSessionInfo info = new()
        {
            SessionId = sessionIdProp.GetString() ?? throw new InvalidOperationException("Null sessionId")
        };

        // Models and modes are returned directly in the session/new result (not a separate notification)
        if (result.TryGetProperty("models", out JsonElement models))
        {
            if (models.TryGetProperty("currentModelId", out JsonElement cm))
                info.CurrentModelId = cm.GetString();
            if (models.TryGetProperty("availableModels", out JsonElement am) &&
                am.ValueKind == JsonValueKind.Array)
            {
                // Entries without a modelId are skipped silently rather than failing the session.
                foreach (JsonElement model in am.EnumerateArray())
                {
                    string? modelId = model.TryGetProperty("modelId", out JsonElement mid) ? mid.GetString() : null;
                    if (modelId != null)
                        info.AvailableModelIds.Add(modelId);
                }
            }
        }

        if (result.TryGetProperty("modes", out JsonElement modes))
        {
            if (modes.TryGetProperty("currentModeId", out JsonElement cm))
                info.CurrentModeId = cm.GetString();
            if (modes.TryGetProperty("availableModes", out JsonElement am) &&
                am.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement mode in am.EnumerateArray())
                {
                    // Mode entries follow the same rule: an entry without modeId is left out of
                    // AvailableModeIds.
                    string? modeId = mode.TryGetProperty("modeId", out JsonElement mid) ? mid.GetString() : null;
                    if (modeId != null)
                        info.AvailableModeIds.Add(modeId);
                }
            }
        }

        _logger.LogInformation(
            "ACP session created: {SessionId}, model={Model}, mode={Mode}, availModels=[{Models}], availModes=[{Modes}]",
            info.SessionId, info.CurrentModelId, info.CurrentModeId,
            string.Join(", ", info.AvailableModelIds),
            string.Join(", ", info.AvailableModeIds));

        return info;
    }

    /// <summary>
    /// Only the error property is checked; whatever result the agent returns is ignored once no
    /// error is present.
    /// </summary>
    public async Task SetModelAsync(string sessionId, string modelId, CancellationToken ct)
    {
        JsonElement response = await SendRequestAsync("session/set_model", new
        {
            sessionId,
            modelId
        }, ct);

        // Check for ACP error response
        if (response.TryGetProperty("error", out JsonElement acpError))
            throw MapAcpError(acpError, "session/set_model");

        _logger.LogInformation("ACP model set to {ModelId} for session {SessionId}", modelId, sessionId);
    }

    /// <summary>
    /// Same request and error handling as SetModelAsync, for the session/set_mode method.
    /// </summary>
    public async Task SetModeAsync(string sessionId, string modeId, CancellationToken ct)
    {
        JsonElement response = await SendRequestAsync("session/set_mode", new
        {
            sessionId,
            modeId
        }, ct);

        // Check for ACP error response
        if (response.TryGetProperty("error", out JsonElement acpError))
            throw MapAcpError(acpError, "session/set_mode");

        _logger.LogInformation("ACP mode set to {ModeId} for session {SessionId}", modeId, sessionId);
    }

    public Task<AcpPromptResult> PromptAsync(string sessionId, string prompt, CancellationToken ct)
    {
        // Without a callback, the result is the same, but tool_call_update terminal statuses and
        // both synthetic tool_end flushes never run.
        return PromptAsync(sessionId, prompt, null, ct);
    }

    /// <summary>
    /// Send a prompt to the ACP agent and stream responses.
    /// The optional <paramref name="onUpdate"/> callback receives incremental
    /// updates (chunks, tool calls, thinking) as they arrive, enabling
    /// real-time streaming to the caller.
    /// </summary>
    public async Task<AcpPromptResult> PromptAsync(
        string sessionId, string prompt,
        Func<AcpUpdate, Task>? onUpdate, CancellationToken ct)
    {
        // Builds the request here instead of using SendRequestAsync, because the read loop below
        // must also handle the notifications and server requests that arrive before the response.
        int id = NextRequestId();
        // ACP expects prompt as array of content blocks, not a plain string
        string requestJson = JsonSerializer.Serialize(new
        {
            jsonrpc = "2.0",
            id,
            method = "session/prompt",
            @params = new
            {
                sessionId,
                prompt = new[]
                {
                    new { type = "text", text = prompt }
                }
            }
        }, SafeJson.CamelCase);

        // Send BEFORE waiting — only the writer is blocked, the reader loop
        // continues reading all responses including tool calls.
        await SendRawAsync(requestJson, ct);

        // The fields below collect the final result: the concatenated text chunks, the error
        // message from the response, the count of tool_call and tool_call_start events, and the
        // last reported token counts.
        StringBuilder fullText = new();
        string? errorMessage = null;
        int toolCallCount = 0;
        int inputTokens = 0;
        int outputTokens = 0;
        // Track in-flight tool call titles by id so ACP's separate
        // tool_call_end notification (carrying only id+status) can
        // be annotated with the name the pipeline expects.
        Dictionary<string, string?> pendingToolCalls = new();

        // The loop ends on its own id's response, on end of stream, or on cancellation. Completed
        // is derived only from errorMessage, so the last two also return a result with Completed
        // true and the text gathered so far.
        while (!ct.IsCancellationRequested)
        {
            // ReadLineAsync with the token can throw OperationCanceledException while waiting,
            // instead of leaving through the loop condition.
            string? line = await _reader.ReadLineAsync(ct);
            if (line == null) break;
            if (string.IsNullOrWhiteSpace(line)) continue;

            JsonElement envelope;
            try
            {
                envelope = JsonSerializer.Deserialize<JsonElement>(line, SafeJson.CamelCase);
            }
            catch (JsonException)
            {
                // Lines that are not valid JSON are dropped without logging.
                continue;
            }

            // Server-initiated request: session/request_permission. We MUST answer,
            // or the agent's tool call blocks forever and the prompt never completes.
            if (envelope.TryGetProperty("method", out JsonElement inMethod) &&
                inMethod.GetString() == "session/request_permission")
            {
                // GetRawText keeps the id exactly as sent, so a string id stays quoted and a
                // numeric one stays a number; a request without an id is answered with id 0.
                string reqId = envelope.TryGetProperty("id", out JsonElement reqIdEl)
                    ? reqIdEl.GetRawText()
                    : "0";

                List<string> offeredKinds = [];
                string? question = null;
                if (envelope.TryGetProperty("params", out JsonElement rpParams))
                {
                    if (rpParams.TryGetProperty("toolCall", out JsonElement rpTc) &&
                        rpTc.TryGetProperty("title", out JsonElement rpTitle) &&
                        rpTitle.ValueKind == JsonValueKind.String)
                        question = rpTitle.GetString();
                    if (rpParams.TryGetProperty("options", out JsonElement rpOpts) &&
                        rpOpts.ValueKind == JsonValueKind.Array)
                        foreach (JsonElement o in rpOpts.EnumerateArray())
                            if (o.TryGetProperty("optionId", out JsonElement oid))
                            {
                                string? kind = oid.GetString();
                                if (kind is { Length: > 0 }) offeredKinds.Add(kind);
                            }
                }
                // When no usable optionId was offered, the policy is asked about allow_always as
                // if it had been offered.
                if (offeredKinds.Count == 0) offeredKinds.Add("allow_always");

                string? chosen = _permissions.Choose(offeredKinds, question);
                if (chosen is null)
                {
                    // Enforced: nothing was answered. Say so here rather than
                    // letting the agent go quiet and call it silence.
                    _logger.LogWarning(
                        "No permission option offered for {Tool} (id={Id}) matches policy {Mode}; options were [{Options}]. The agent will wait.",
                        question ?? "an unnamed tool", reqId, _permissions.Mode, string.Join(", ", offeredKinds));
                    // No reply is written, so the agent keeps waiting on this request while this
                    // loop goes on reading.
                    continue;
                }

                _logger.LogInformation(
                    "Permission for {Tool} (id={Id}) answered {OptionId} under policy {Mode}",
                    question ?? "an unnamed tool", reqId, chosen, _permissions.Mode);

                // Parses the raw id text back into a JsonElement, so the reply's id serializes
                // with the same JSON type the agent used.
                var reqIdEl2 = System.Text.Json.JsonSerializer.Deserialize<JsonElement>(reqId);
                string reply = JsonSerializer.Serialize(new
                {
                    jsonrpc = "2.0",
                    id = reqIdEl2,
                    result = new { outcome = new { outcome = "selected", optionId = chosen } }
                }, SafeJson.CamelCase);

                // The reply goes through the same write lock as requests; the loop then continues,
                // because the prompt response has not arrived yet.
                await SendRawAsync(reply, ct);
                continue;
            }

            // Match our response by id
            if (envelope.TryGetProperty("id", out JsonElement idProp) &&
                idProp.ValueKind == JsonValueKind.Number && idProp.GetInt32() == id)
            {
                // A message without a string message yields "Unknown error". An explicit null
                // message leaves errorMessage null, so that result counts as completed.
                if (envelope.TryGetProperty("error", out JsonElement error))
                {
                    string? errMsg = error.TryGetProperty("message", out JsonElement msg)
                        ? msg.GetString() : "Unknown error";
                    errorMessage = errMsg;
                }

                // Extract usage from response result if available
                if (envelope.TryGetProperty("result", out JsonElement promptResult))
                {
                    // Usage in the final result replaces any counts collected from earlier
                    // cost_update notifications.
                    if (promptResult.TryGetProperty("usage", out JsonElement usage))
                    {
                        if (usage.TryGetProperty("inputTokens", out JsonElement inTok) &&
                            inTok.ValueKind == JsonValueKind.Number)
                            inputTokens = inTok.GetInt32();
                        if (usage.TryGetProperty("outputTokens", out JsonElement outTok) &&
                            outTok.ValueKind == JsonValueKind.Number)
                            outputTokens = outTok.GetInt32();
                    }
                }

                // The response with the matching id ends the loop, even if more notifications for
                // this prompt follow on the stream.
                break;
            }

            // Process session/update notifications
            if (envelope.TryGetProperty("method", out JsonElement method) &&
                method.GetString() == "session/update" &&
                envelope.TryGetProperty("params", out JsonElement paramsProp) &&
                paramsProp.TryGetProperty("update", out JsonElement updateProp) &&
                updateProp.TryGetProperty("sessionUpdate", out JsonElement typeProp))
            {
                // Only session/update notifications that carry params.update.sessionUpdate reach
                // this switch; every other non-matching message falls to the unmatched log below.
                string? updateType = typeProp.GetString();
                switch (updateType)
                {
                    case "agent_message_chunk":
                        if (updateProp.TryGetProperty("content", out JsonElement content) &&
                            content.TryGetProperty("type", out JsonElement ctProp) && ctProp.GetString() == "text" &&
                            content.TryGetProperty("text", out JsonElement textProp))
                        {
                            // Non-text content blocks are skipped, so fullText holds only the text
                            // parts, in arrival order.
                            string text = textProp.GetString() ?? "";
                            fullText.Append(text);

                            if (onUpdate != null)
                                await onUpdate(new AcpUpdate("chunk", null, null, text, null, null));
                        }
                        break;

                    case "tool_call_start":
                    case "tool_call":
                        // The name comes from the update's title first, then toolCall.name, then
                        // toolCall.toolName, and stays null if none is present.
                        string? toolName = updateProp.TryGetProperty("title", out JsonElement titleP)
                            ? titleP.GetString() : null;
                        if (toolName == null && updateProp.TryGetProperty("toolCall", out JsonElement toolCallProp))
                        {
                            if (toolCallProp.TryGetProperty("name", out JsonElement nameP))
                                toolName = nameP.GetString();
                            else if (toolCallProp.TryGetProperty("toolName", out JsonElement tnP))
                                toolName = tnP.GetString();
                        }

                        string? tcId = updateProp.TryGetProperty("toolCallId", out JsonElement idP)
                            ? idP.GetString() : null;

                        // Counts every start event, including a repeated start for an id that is
                        // already pending, which just overwrites the stored name.
                        toolCallCount++;
                        if (tcId != null)
                        {
                            // Only calls with an id are tracked, so a call without one never gets
                            // a synthetic tool_end from the flushes.
                            pendingToolCalls[tcId] = toolName;
                        }
                        else
                        {
                            _logger.LogWarning("ACP tool_call_start missing toolCallId — out-of-order correlation unavailable");
                        }

                        _logger.LogInformation("ACP tool_call_start: {Tool} (id={Id})", toolName, tcId);

                        if (onUpdate != null)
                            await onUpdate(new AcpUpdate("tool_start", toolName, tcId, null, null, null));
                        break;

                    case "tool_call_end":
                        // Correlate by id when title is absent; status is reported as "completed".
                        string? endTcId = updateProp.TryGetProperty("toolCallId", out JsonElement endIdP)
                            ? endIdP.GetString() : null;
                        string? endToolName = updateProp.TryGetProperty("title", out JsonElement endTitleP)
                            ? endTitleP.GetString() : null;

                        // An id that is no longer pending was already ended by a terminal
                        // tool_call_update or a flush, or was never started; either way no second
                        // tool_end is sent.
                        if (endTcId != null && !pendingToolCalls.ContainsKey(endTcId))
                        {
                            _logger.LogDebug("ACP tool_call_end for already-completed tool (id={Id}), skipping duplicate", endTcId);
                            break;
                        }

                        // Removing the id here makes any later end or terminal update for it count
                        // as a duplicate.
                        if (endTcId != null)
                        {
                            if (endToolName == null && pendingToolCalls.TryGetValue(endTcId, out string? knownName))
                                endToolName = knownName;
                            pendingToolCalls.Remove(endTcId);
                        }
                        else
                        {
                            _logger.LogWarning("ACP tool_call_end missing toolCallId — cannot correlate to pending tool call");
                        }
                        _logger.LogInformation("ACP tool_call_end: {Tool} (id={Id}), raw: {Raw}", endToolName, endTcId, updateProp.GetRawText());

                        // The end status is always reported as "completed", whatever status the
                        // agent's notification carried.
                        if (onUpdate != null)
                            await onUpdate(new AcpUpdate("tool_end", endToolName, endTcId, null, "completed", null));
                        break;

                    case "tool_call_update":
                        // Provider's status update can land before or after tool_call_end.
                        // Treat any terminal status as the end signal too.
                        string? updStatus = updateProp.TryGetProperty("status", out JsonElement statusP)
                            ? statusP.GetString() : null;
                        string? updId = updateProp.TryGetProperty("toolCallId", out JsonElement updIdP)
                            ? updIdP.GetString() : null;
                        string? updName = updateProp.TryGetProperty("title", out JsonElement updTitleP)
                            ? updTitleP.GetString() : null;
                        if (updId != null)
                        {
                            if (updName == null && pendingToolCalls.TryGetValue(updId, out string? cachedName))
                                updName = cachedName;
                        }
                        else
                        {
                            _logger.LogWarning("ACP tool_call_update missing toolCallId — cannot correlate to pending tool call");
                        }
                        _logger.LogInformation("ACP tool_call_update: {Tool} (id={Id}) status={Status}, raw: {Raw}",
                            updName, updId, updStatus, updateProp.GetRawText());

                        // Terminal statuses are passed to the callback unchanged. Because this
                        // branch also requires onUpdate, the pending entry is removed only when a
                        // callback exists, so without one a later tool_call_end for the same id is
                        // still processed.
                        if ((updStatus == "completed" || updStatus == "success" ||
                             updStatus == "failed" || updStatus == "error" ||
                             updStatus == "cancelled" || updStatus == "done")
                            && onUpdate != null)
                        {
                            if (updId != null) pendingToolCalls.Remove(updId);
                            await onUpdate(new AcpUpdate("tool_end", updName, updId, null, updStatus ?? "completed", null));
                        }
                        break;

                    case "agent_thought_chunk":
                        if (updateProp.TryGetProperty("content", out JsonElement thoughtContent) &&
                            thoughtContent.TryGetProperty("type", out JsonElement tType) &&
                            tType.GetString() == "text" &&
                            thoughtContent.TryGetProperty("text", out JsonElement thoughtText))
                        {
                            if (onUpdate != null)
                                await onUpdate(new AcpUpdate("thinking", null, null, thoughtText.GetString(), null, null));
                        }
                        break;

                    case "cost_update":
                        // Track cumulative cost as tokens are consumed
                        if (updateProp.TryGetProperty("inputTokens", out JsonElement inCostProp) &&
                            inCostProp.ValueKind == JsonValueKind.Number)
                            inputTokens = inCostProp.GetInt32();
                        if (updateProp.TryGetProperty("outputTokens", out JsonElement outCostProp) &&
                            outCostProp.ValueKind == JsonValueKind.Number)
                            outputTokens = outCostProp.GetInt32();
                        break;

                    case "agent_message_start":
                        // Fallback for providers that signal tool completion through
                        // message-level events instead of tool_call_end/tool_call_update.
                        // When the agent starts a new message turn, any pending tool calls
                        // from the previous turn should have completed. Flush them.
                        if (pendingToolCalls.Count > 0 && onUpdate != null)
                        {
                            // Every still-pending call is reported as completed, in dictionary
                            // order, before the tracking is cleared.
                            foreach ((string pendingId, string? pendingName) in pendingToolCalls.ToList())
                            {
                                _logger.LogInformation(
                                    "ACP safety net: emitting synthetic tool_end for {Tool} (id={Id}) on agent_message_start",
                                    pendingName, pendingId);
                                await onUpdate(new AcpUpdate("tool_end", pendingName, pendingId, null, "completed", null));
                            }
                            pendingToolCalls.Clear();
                        }
                        _logger.LogDebug("ACP lifecycle: {Type}", updateType);
                        break;

                    case "agent_thought_start":
                    case "tool_call_input":
                    case "agent_message_end":
                    case "agent_thought_end":
                        _logger.LogDebug("ACP lifecycle: {Type}", updateType);
                        break;

                    default:
                        // Unknown update kinds are logged with their full JSON and otherwise
                        // ignored; they never fail the prompt.
                        _logger.LogInformation("ACP unhandled sessionUpdate: {Type}, raw: {Raw}", updateType, updateProp.GetRawText());
                        break;
                }
            }
            else
            {
                // Log unmatched messages for diagnostics
                string raw = envelope.GetRawText();
                // Truncates at 500 characters; for example, a 1,200-character message is logged as
                // its first 500 characters followed by "...".
                if (raw.Length > 500) raw = raw[..500] + "...";
                _logger.LogInformation("ACP unmatched message: {Raw}", raw);
            }
        }

        // Flush any tool calls that never received an explicit completion
        // notification.
        if (pendingToolCalls.Count > 0 && onUpdate != null)
        {
            foreach ((string flushId, string? flushName) in pendingToolCalls.ToList())
            {
                _logger.LogInformation(
                    "ACP end-of-prompt flush: emitting synthetic tool_end for {Tool} (id={Id})",
                    flushName, flushId);
                await onUpdate(new AcpUpdate("tool_end", flushName, flushId, null, "completed", null));
            }
            pendingToolCalls.Clear();
        }

        // ToolCallCount counts start events, not ends, so a call with no id still adds to the
        // count.
        return new AcpPromptResult
        {
            Text = fullText.ToString(),
            Error = errorMessage,
            Completed = errorMessage == null,
            ToolCallCount = toolCallCount,
            InputTokens = inputTokens,
            OutputTokens = outputTokens
        };
    }

    /// <summary>
    /// Translates an ACP JSON-RPC error object into an <see cref="AcpException"/>
    /// typed by its error code.
    /// </summary>
    private static AcpException MapAcpError(JsonElement error, string context)
    {
        // A missing or non-numeric code becomes 0 and maps to the plain AcpException below.
        int code = error.TryGetProperty("code", out JsonElement cProp) && cProp.ValueKind == JsonValueKind.Number
            ? cProp.GetInt32() : 0;
        string message = error.TryGetProperty("message", out JsonElement mProp)
            ? (mProp.GetString() ?? "Unknown")
            : "Unknown";

        string detail = $"ACP {context} failed: {message}";

        // Codes 400–499 become AcpClientException, except 429. For example, code 429 with
        // retryAfter 5 yields an AcpRateLimitException with a 5-second delay, and without
        // retryAfter the delay is null.
        if (code >= 400 && code < 500)
        {
            if (code == 429)
            {
                TimeSpan? retryAfter = error.TryGetProperty("retryAfter", out JsonElement raProp)
                                       && raProp.ValueKind == JsonValueKind.Number
                    ? TimeSpan.FromSeconds(raProp.GetInt32())
                    : null;
                return new AcpRateLimitException(detail, retryAfter);
            }
            return new AcpClientException(detail, code);
        }

        // Codes of 500 and up become AcpServerException. Negative codes such as -32601 fall
        // through to the plain AcpException.
        if (code >= 500)
            return new AcpServerException(detail, code);

        // Unknown / no code (protocol-level or local error)
        return new AcpException(detail);
    }

    /// <summary>
    /// Writes one message as one line and flushes it while holding the lock, so the agent receives
    /// it immediately and whole. The finally block releases the lock even when the write or flush
    /// fails.
    /// </summary>
    private async Task SendRawAsync(string json, CancellationToken ct)
    {
        // If the token is cancelled while waiting for the lock, the exception is thrown before
        // anything is written, and the lock is not released because it was never taken.
        await _writeLock.WaitAsync(ct);
        try
        {
            await _writer.WriteLineAsync(json.AsMemory(), ct);
            await _writer.FlushAsync(ct);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Sends one request and reads lines until the response with its id arrives. Notifications and
    /// responses with other or non-numeric ids that arrive in the meantime are discarded.
    /// </summary>
    private async Task<JsonElement> SendRequestAsync(string method, object parameters, CancellationToken ct)
    {
        int id = NextRequestId();
        string requestJson = JsonSerializer.Serialize(new
        {
            jsonrpc = "2.0",
            id,
            method,
            @params = parameters
        }, SafeJson.CamelCase);

        await SendRawAsync(requestJson, ct);

        // The 30-second deadline is checked only between lines, so a silent agent keeps
        // ReadLineAsync waiting until the token is cancelled.
        DateTime deadline = DateTime.UtcNow.AddSeconds(30);

        while (DateTime.UtcNow < deadline)
        {
            // Both cancellation and the deadline end at the OperationCanceledException below,
            // whose message says the request timed out.
            if (ct.IsCancellationRequested)
                break;
            string? line = await _reader.ReadLineAsync(ct);
            // Unlike PromptAsync, end of stream here is an error, because the request can no
            // longer be answered.
            if (line == null)
                throw new IOException("ACP connection closed unexpectedly");

            if (string.IsNullOrWhiteSpace(line)) continue;

            try
            {
                JsonElement response = JsonSerializer.Deserialize<JsonElement>(line, SafeJson.CamelCase);
                if (response.TryGetProperty("id", out JsonElement idProp) &&
                    idProp.ValueKind == JsonValueKind.Number &&
                    idProp.GetInt32() == id)
                {
                    return response;
                }
            }
            catch (JsonException)
            {
                // Not valid JSON; skip the line.
            }
        }

        // Thrown after the deadline passes or the token is cancelled without a matching response.
        throw new OperationCanceledException("ACP request timed out");
    }

    /// <summary>
    /// Disposes the writer and reader before the transport. Failures in any of the three are only
    /// logged at debug level, so disposal itself does not throw from that block.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            _writer?.Dispose();
            _reader?.Dispose();
            await _transport.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Error during AcpClient disposal");
        }

        // The lock is disposed outside the try, after the streams are closed.
        _writeLock.Dispose();
        GC.SuppressFinalize(this);
    }
}
