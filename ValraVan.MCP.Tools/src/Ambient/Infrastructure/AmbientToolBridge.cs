/*
 * Lets an embedded agent run a fixed set of knowledge tools in-process. ExecuteToolAsync applies
 * its gates in this order: the allowlist, a re-entrancy flag, a wall-clock timeout, a loop
 * detector, the agent's stored cursor and its tool-call budget. Only then does it resolve a
 * handler from a fresh DI scope. Each dispatch method maps the loosely typed parameter dictionary
 * to a request record through the Get*Param helpers and returns the handler result as a string.
 * The cursor JSON in the cursor store is the shared state: it is read before each call, then
 * reread and rewritten with an incremented tool-call count after a successful one, and
 * ReportTokenUsageAsync rewrites it with the running token total. Budget and loop refusals,
 * warnings, completions and token milestones are appended to the focus audit store, and each of
 * the two warnings is raised at most once per bridge instance.
 */
using System.Diagnostics;
using System.Text.Json;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Handlers;
using ValraVan.Application.Abstractions.Models;
using ValraVan.MCP.Tools.McpTools.Ambient;
using ValraVan.SharedKernel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure;

/// <summary>
/// Bridges agent tool calls to ValraVan's knowledge system via CQRS handlers.
/// Replaces MCP HTTP calls for embedded agents — dispatches directly via service provider,
/// with proper store wiring and driver state tracking.
/// Implements IAgentToolBridge to avoid leaking ValraVan handler types into ValraVan.Agents.
/// Includes loop detection, budget enforcement, and timeout safety.
/// </summary>
public class AmbientToolBridge : IAgentToolBridge
{
    /// <summary>
    /// Static, so it is shared by every bridge instance, but scoped to the logical async flow. The
    /// increment in ExecuteToolAsync is seen by code awaited beneath it, while calls started from
    /// outside a dispatch still see the earlier value. As a result, only a call made from inside a
    /// running dispatch is refused.
    /// </summary>
    private static readonly AsyncLocal<int> s_depth = new AsyncLocal<int>();

    /// <summary>
    /// Root provider; each tool call creates its own scope from it, so scoped handlers and their
    /// dependencies live for one call only.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Holds each agent's cursor as JSON under the focus key and agent id; ExecuteToolAsync and
    /// ReportTokenUsageAsync both read it, modify it and write it back whole.
    /// </summary>
    private readonly IFocusCursorStore _cursorStore;
    private readonly IFocusAuditStore _auditStore;

    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    /// <summary>
    /// Used as the key for both the cursor and audit stores and as the default focus for
    /// cursor_update and focus_status; the constructor does not null-check it.
    /// </summary>
    private readonly string _focusKey;
    private readonly string _agentId;
    /// <summary>
    /// Null means no restriction, while an empty list advertises no tools and rejects every call.
    /// Matching is exact and case-sensitive, like the ordinal description table.
    /// </summary>
    private readonly List<string>? _toolAllowlist;

    // Budget and timeout state
    private readonly AgentBudgetOptions _budgetOptions;
    /// <summary>
    /// Measures the agent's wall-clock time for both timeout checks; it is only read here, never
    /// reset.
    /// </summary>
    private readonly Stopwatch _agentStopwatch;
    private readonly int _timeoutMs;
    /// <summary>
    /// Built from the same budget options and kept for the bridge's lifetime, so it sees the whole
    /// sequence of calls this agent makes through this instance.
    /// </summary>
    private readonly ToolCallLoopDetector _loopDetector;

    // Accumulated token tracking (audits only at milestones to optimize I/O).
    private int _accumulatedInputTokens;
    /// <summary>
    /// Running token totals fed only by ReportTokenUsageAsync; ExecuteToolAsync reads their sum for
    /// its completion audit.
    /// </summary>
    private int _accumulatedOutputTokens;
    /// <summary>
    /// Total at the last token audit; the next audit fires once the running total has grown by at
    /// least TokenAuditBatchSize beyond it.
    /// </summary>
    private int _lastAuditedTokenTotal;
    /// <summary>
    /// One-shot flags for the tool-call and timeout warnings; once a warning is emitted it is not
    /// repeated for this bridge, however far the count or clock climbs.
    /// </summary>
    private bool _toolCallWarningEmitted;
    private bool _timeoutWarningEmitted;
    
    /// <summary>
    /// Tool descriptions for all available AmbientKnowledge tools.
    /// Case-sensitive dictionary matching switch statement in DispatchToolAsync.
    /// Used by GetAvailableTools() to advertise agent-available tools.
    /// </summary>
    private static readonly Dictionary<string, string> s_toolDescriptions = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["similar"] = "Search for content across all knowledge sources using semantic similarity",
        ["drill"] = "Get full content for a specific item by ID",
        ["landscape"] = "Get the big picture — orientation and overview of available knowledge",
        ["explore"] = "Get all items and details for a specific focus",
        ["remember"] = "Store knowledge for later retrieval",
        ["cursor_update"] = "Update cursor with findings, votes, boundaries, or task claims",
        ["focus_status"] = "Get full exploration status including cursors, votes, and audit log"
    };

    /// <summary>
    /// Enumerate the tools available to agents, filtered by allowlist.
    /// Returns tool definitions as ValraVan model objects for AgentSession.UpdateToolDefinitions().
    /// Tools are filtered to only those in _toolAllowlist if specified.
    /// </summary>
    /// <returns>Collection of available agent tool definitions</returns>
    public IReadOnlyList<AgentToolDefinition> GetAvailableTools()
    {
        // Filter descriptions by allowlist (if specified), otherwise return all
        var availableTools = s_toolDescriptions
            .Where(kv => _toolAllowlist == null || _toolAllowlist.Contains(kv.Key))
            .Select(kv => new AgentToolDefinition
            {
                Name = kv.Key,
                Description = kv.Value
            })
            .ToList();

        // Allowlist names with no description are left out, so the list never holds more than the
        // seven table entries. Such a name still passes the allowlist check in ExecuteToolAsync
        // and then fails in DispatchToolAsync as an unknown tool.
        return availableTools;
    }

    /// <summary>
    /// Only the service provider, the stores and the logger are null-checked. A missing
    /// budgetOptions falls back to a default AgentBudgetOptions, and timeoutMs (300000 ms, five
    /// minutes, unless given) matters only when EnforceBridgeTimeout is set.
    /// </summary>
    public AmbientToolBridge(
        IServiceProvider serviceProvider,
        IFocusCursorStore cursorStore,
        IFocusAuditStore auditStore,
        Microsoft.Extensions.Logging.ILogger logger,
        string focusKey,
        string agentId,
        List<string>? toolAllowlist,
        AgentBudgetOptions? budgetOptions = null,
        Stopwatch? agentStopwatch = null,
        int timeoutMs = 300000)
    {
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        _cursorStore = cursorStore ?? throw new ArgumentNullException(nameof(cursorStore));
        _auditStore = auditStore ?? throw new ArgumentNullException(nameof(auditStore));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _focusKey = focusKey;
        _agentId = agentId;
        _toolAllowlist = toolAllowlist;
        _budgetOptions = budgetOptions ?? new AgentBudgetOptions();
        // A new stopwatch makes the timeout count from bridge construction; passing the agent's
        // own stopwatch makes it count from wherever the caller started it.
        _agentStopwatch = agentStopwatch ?? Stopwatch.StartNew();
        _timeoutMs = timeoutMs;
        _loopDetector = new ToolCallLoopDetector(_budgetOptions);
    }

    /// <summary>
    /// Gates run cheapest first: the allowlist and re-entrancy checks need no I/O, the timeout and
    /// loop checks use in-memory state, and only then is the cursor read. Expected refusals come
    /// back with Success false, while a cancelled cursor or a cancellation during dispatch throws
    /// OperationCanceledException to the caller.
    /// </summary>
    public async Task<AgentToolCallResult> ExecuteToolAsync(
        string toolName,
        Dictionary<string, object> parameters,
        CancellationToken cancellationToken = default)
    {
        // Started per call, so every result, including early rejections, reports how long this
        // call took.
        var sw = Stopwatch.StartNew();

        // 0. Allowlist check — reject tools not in the sub-agent's allowed set
        if (_toolAllowlist != null && !_toolAllowlist.Contains(toolName))
        {
            // Not audited and not counted against the budget; the loop detector never sees this
            // call.
            return new AgentToolCallResult
            {
                Success = false,
                Error = $"Tool '{toolName}' is not in the allowlist",
                DurationMs = sw.ElapsedMilliseconds
            };
        }

        // 0.5 Re-entrancy guard: reject nested tool calls (e.g. tool that calls another tool).
        // AsyncLocal flows across awaits, so nesting on the same logical call chain is detected.
        if (s_depth.Value > 0)
        {
            // Refused before any budget or cursor work, so a nested call changes no stored state
            // and writes no audit entry.
            return new AgentToolCallResult { Success = false, Error = "Re-entrant tool call detected — bridge does not support nested invocations", DurationMs = sw.ElapsedMilliseconds };
        }

        // 1. Wall-clock timeout guard
        if (_budgetOptions.EnforceBridgeTimeout && _agentStopwatch.ElapsedMilliseconds >= _timeoutMs)
        {
            // Example: with a 300000 ms timeout and 300012 ms elapsed, this call and every later
            // one is refused here, and each refusal appends its own audit entry.
            await EmitAuditAsync("agent_budget_exceeded", $"Wall-clock timeout exceeded: {_agentStopwatch.ElapsedMilliseconds}ms >= {_timeoutMs}ms").ConfigureAwait(false);
            return new AgentToolCallResult
            {
                Success = false,
                Error = $"Agent wall-clock timeout exceeded ({_timeoutMs}ms)",
                DurationMs = sw.ElapsedMilliseconds
            };
        }

        // 1b. Timeout warning — emit once at threshold
        if (_budgetOptions.EnforceBridgeTimeout && !_timeoutWarningEmitted)
        {
            // Example: 300000 ms times a threshold of 0.8 gives 240000 ms. The first call at or
            // past that point logs the warning, and the call itself still proceeds.
            var timeoutThreshold = (double)_timeoutMs * _budgetOptions.TimeoutWarningThreshold;
            if (_agentStopwatch.ElapsedMilliseconds >= timeoutThreshold)
            {
                _timeoutWarningEmitted = true;
                await EmitAuditAsync("agent_budget_warning", $"Approaching timeout: {_agentStopwatch.ElapsedMilliseconds}ms of {_timeoutMs}ms ({_budgetOptions.TimeoutWarningThreshold:P0})").ConfigureAwait(false);
            }
        }

        // 2. Loop detection — check BEFORE executing the tool
        var loopResult = _loopDetector.RecordAndCheck(toolName, parameters);
        // Runs before the cursor and budget checks and before dispatch, so a flagged call never
        // reaches a handler and never raises ToolCallCount.
        if (loopResult != null)
        {
            await EmitAuditAsync("agent_loop_detected", $"Pattern={loopResult.Pattern}, Tools=[{string.Join(", ", loopResult.InvolvedTools)}]: {loopResult.Message}").ConfigureAwait(false);
            return new AgentToolCallResult
            {
                Success = false,
                Error = $"Loop detected ({loopResult.Pattern}): {loopResult.Message}",
                DurationMs = sw.ElapsedMilliseconds
            };
        }

        // 3. Cursor check — refresh state, verify it exists
        var cursorJson = await _cursorStore.GetCursorJsonAsync(_focusKey, _agentId, cancellationToken).ConfigureAwait(false);
        // No cursor is stored under this focus key and agent id; the call is refused without an
        // audit entry.
        if (cursorJson == null)
        {
            return new AgentToolCallResult
            {
                Success = false,
                Error = $"Cursor not found for agent '{_agentId}' in focus '{_focusKey}'",
                DurationMs = sw.ElapsedMilliseconds
            };
        }

        // Uses the same serializer options as every cursor write in this class, so property names
        // round-trip unchanged.
        var cursor = JsonSerializer.Deserialize<FocusCursorData>(cursorJson, ValraVan.SharedKernel.SafeJson.CamelCase);
        if (cursor == null)
        {
            return new AgentToolCallResult
            {
                Success = false,
                Error = "Failed to deserialize cursor data",
                DurationMs = sw.ElapsedMilliseconds
            };
        }

        // Ordinal, case-sensitive match on the status text. The exception is thrown outside the
        // try, so it propagates to the caller instead of becoming a failure result.
        if (cursor.Status == "Cancelled")
        {
            throw new OperationCanceledException($"Agent cursor '{_agentId}' has been cancelled");
        }

        // 3. Budget check — enforce tool call limits from driver config (authoritative server-side gate)
        if (cursor.Driver != null && cursor.Driver.ToolCallCount >= cursor.Driver.MaxToolCalls)
        {
            // The stored driver count is the deciding value: with MaxToolCalls 50, a count of 50
            // refuses the call. With no Driver, no budget is enforced.
            await EmitAuditAsync("agent_budget_exceeded", $"Tool call budget exhausted: {cursor.Driver.ToolCallCount}/{cursor.Driver.MaxToolCalls}").ConfigureAwait(false);
            return new AgentToolCallResult
            {
                Success = false,
                Error = $"Tool call budget exceeded ({cursor.Driver.MaxToolCalls} max)",
                DurationMs = sw.ElapsedMilliseconds
            };
        }

        // 4. Budget warning at configurable threshold
        if (cursor.Driver != null && !_toolCallWarningEmitted)
        {
            // The cast truncates: MaxToolCalls 50 at a 0.75 threshold gives 37.5, so the warning
            // fires once ToolCallCount reaches 37. The warning is written before dispatch, and the
            // call still runs.
            var warningThreshold = (int)(cursor.Driver.MaxToolCalls * _budgetOptions.ToolCallWarningThreshold);
            if (cursor.Driver.ToolCallCount >= warningThreshold)
            {
                _toolCallWarningEmitted = true;
                await EmitAuditAsync("agent_budget_warning", $"Approaching tool call limit: {cursor.Driver.ToolCallCount}/{cursor.Driver.MaxToolCalls} ({_budgetOptions.ToolCallWarningThreshold:P0})").ConfigureAwait(false);
            }
        }

        // 4. Dispatch to the appropriate handler within a DI scope
        try
        {
            // Raised inside the try so the finally always undoes it; any bridge call awaited
            // beneath DispatchToolAsync then sees a depth of one and is refused.
            s_depth.Value++;
            var response = await DispatchToolAsync(toolName, parameters, cancellationToken).ConfigureAwait(false);

            // 5. Enforce tool call budget and persist
            if (cursor.Driver != null)
            {
                // Counted only after a successful dispatch; a tool that throws does not use up
                // budget. The cursor is read again after dispatch, so a change written by the tool
                // itself, such as through cursor_update, is kept when the count is persisted.
                var freshCursorJson = await _cursorStore.GetCursorJsonAsync(_focusKey, _agentId, cancellationToken).ConfigureAwait(false);
                // Falls back to the cursor read before dispatch when the fresh JSON is missing,
                // deserializes to null or has no Driver. Either way Driver is non-null, so the
                // increment below has a target.
                var freshCursor = freshCursorJson == null ? null : JsonSerializer.Deserialize<FocusCursorData>(freshCursorJson, ValraVan.SharedKernel.SafeJson.CamelCase);
                if (freshCursor?.Driver != null)
                    cursor = freshCursor;
                // Example: a stored count of 12 becomes 13 and is written back with the rest of
                // the cursor; the completion audit then reports it as call #13.
                cursor.Driver!.ToolCallCount++;
                var updatedCursorJson = JsonSerializer.Serialize(cursor, ValraVan.SharedKernel.SafeJson.CamelCase);
                await _cursorStore.SetCursorJsonAsync(_focusKey, _agentId, updatedCursorJson, cancellationToken).ConfigureAwait(false);
            }

            // 6. Audit — include accumulated token summary
            var cumulativeTokens = _accumulatedInputTokens + _accumulatedOutputTokens;
            // Cumulative tokens reflect only ReportTokenUsageAsync calls made so far; without a
            // Driver the call number shows as 0.
            await EmitAuditAsync($"agent_tool:{toolName}",
                $"Tool call #{cursor.Driver?.ToolCallCount ?? 0} completed in {sw.ElapsedMilliseconds}ms, cumulative tokens={cumulativeTokens}").ConfigureAwait(false);

            sw.Stop();

            return new AgentToolCallResult
            {
                Success = true,
                Response = response,
                DurationMs = sw.ElapsedMilliseconds
            };
        }
        catch (OperationCanceledException)
        {
            // Must precede the general catch, which would otherwise turn cancellation into a
            // failure result; this also covers TaskCanceledException, which derives from it.
            throw;
        }
        catch (ArgumentException ex)
        {
            // Parameter / binding errors are expected — return as failure result
            sw.Stop();
            // Covers missing required parameters from GetStringParam and unknown names from
            // DispatchToolAsync, plus any ArgumentException subtype a handler throws. These are
            // returned with the bare message and are not logged.
            return new AgentToolCallResult
            {
                Success = false,
                Error = ex.Message,
                DurationMs = sw.ElapsedMilliseconds
            };
        }
        catch (Exception ex)
        {
            // Unexpected failures are logged with the exception and returned with a prefixed
            // message. A handler that throws leaves the tool-call count unchanged, since the
            // increment follows dispatch.
            _logger.LogError(ex, "Agent tool bridge: {ToolName} failed for {AgentId}", toolName, _agentId);
            sw.Stop();
            return new AgentToolCallResult
            {
                Success = false,
                Error = "Tool execution failed: " + ex.Message,
                DurationMs = sw.ElapsedMilliseconds
            };
        }
        finally
        {
            // Balances the increment at the start of the try on every exit path, including
            // rethrown cancellation.
            s_depth.Value--;
        }
    }

    /// <summary>
    /// Report accumulated token usage (cumulative model — each call adds to running total).
    /// Updates cursor's DriverState.TokensUsed with cumulative total for budget enforcement.
    /// Emits audit event only at milestones (every TokenAuditBatchSize tokens) to reduce I/O.
    /// Called by IAgentToolBridge implementation when agent reports usage.
    /// </summary>
    /// <param name="inputTokens">Input token count to add (cumulative across agent lifetime).</param>
    /// <param name="outputTokens">Output token count to add (cumulative across agent lifetime).</param>
    /// <param name="cancellationToken">Cancellation token for async operations.</param>
    public async Task ReportTokenUsageAsync(int inputTokens, int outputTokens, CancellationToken cancellationToken = default)
    {
        // Totals are added in memory before the store is touched, so a failed cursor write loses
        // nothing: the next report writes the complete total. Example: reports of (1000, 200) then
        // (1500, 300) give a total of 3000.
        _accumulatedInputTokens += inputTokens;
        _accumulatedOutputTokens += outputTokens;
        var totalTokens = _accumulatedInputTokens + _accumulatedOutputTokens;

        // 1. Update the cursor's TokensUsed so the ceiling check in AgentFocusRunner can trip
        try
        {
            var cursorJson = await _cursorStore.GetCursorJsonAsync(_focusKey, _agentId, cancellationToken).ConfigureAwait(false);
            if (cursorJson != null)
            {
                var cursor = JsonSerializer.Deserialize<FocusCursorData>(cursorJson, ValraVan.SharedKernel.SafeJson.CamelCase);
                if (cursor?.Driver != null)
                {
                    // Set, not incremented, to the running total, so repeated reports never double
                    // count in the cursor.
                    cursor.Driver.TokensUsed = totalTokens;
                    var updated = JsonSerializer.Serialize(cursor, ValraVan.SharedKernel.SafeJson.CamelCase);
                    await _cursorStore.SetCursorJsonAsync(_focusKey, _agentId, updated, cancellationToken).ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex)
        {
            // Every exception from the cursor read, deserialize or write is logged and swallowed,
            // including cancellation of the token, so a store failure does not fail the caller.
            _logger.LogWarning(ex, "Failed to update token count in cursor for {AgentId}", _agentId);
        }

        // 2. Emit audit event only when crossing a batch boundary (quiet optimization)
        if (totalTokens - _lastAuditedTokenTotal >= _budgetOptions.TokenAuditBatchSize)
        {
            // Example with a batch size of 10000: totals of 4000 and 9000 stay quiet, 12000 is
            // audited and becomes the new mark, and the next audit needs 22000. The mark moves
            // before the append, so a failed append is not retried for that batch.
            _lastAuditedTokenTotal = totalTokens;
            try
            {
                await EmitAuditAsync("agent_token_update",
                    $"Cumulative tokens: input={_accumulatedInputTokens}, output={_accumulatedOutputTokens}, total={totalTokens}").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to emit token audit for {AgentId}", _agentId);
            }
        }
    }

    /// <summary>
    /// Appends one entry under the focus key, tagged with this agent id. No cancellation token is
    /// passed, and store exceptions propagate to whoever awaited this method.
    /// </summary>
    private async Task EmitAuditAsync(string action, string details)
    {
        await _auditStore.AppendAsync(_focusKey, new FocusAuditEntry
        {
            AgentId = _agentId,
            Action = action,
            Details = details
        }).ConfigureAwait(false);
    }

    private async Task<string> DispatchToolAsync(string toolName, Dictionary<string, object> parameters, CancellationToken ct)
    {
        // Case-sensitive match on the same seven names as the description table; any other name
        // throws ArgumentException, which ExecuteToolAsync returns as a failure result.
        return toolName switch
        {
            "similar" => await CallSimilarAsync(parameters, ct).ConfigureAwait(false),
            "drill" => await CallDrillAsync(parameters, ct).ConfigureAwait(false),
            "landscape" => await CallLandscapeAsync(parameters, ct).ConfigureAwait(false),
            "explore" => await CallExploreAsync(parameters, ct).ConfigureAwait(false),
            "remember" => await CallRememberAsync(parameters, ct).ConfigureAwait(false),
            "cursor_update" => await CallCursorUpdateAsync(parameters, ct).ConfigureAwait(false),
            "focus_status" => await CallFocusStatusAsync(parameters, ct).ConfigureAwait(false),
            _ => throw new ArgumentException($"Unknown tool: {toolName}")
        };
    }

    private async Task<string> CallSimilarAsync(Dictionary<string, object> parameters, CancellationToken ct)
    {
        // A fresh scope per call; the using keeps it alive until the awaited handler finishes,
        // then disposes its scoped services.
        using var scope = _serviceProvider.CreateScope();
        var handler = scope.ServiceProvider.GetRequiredService<ISimilarQueryHandler>();

        // The agent's query parameter feeds the request's Content, and VectorSearch and Confidence
        // are always left null here.
        var request = new SimilarRequest(
            Content: GetStringParam(parameters, "query"),
            Category: GetOptionalStringParam(parameters, "category"),
            Limit: GetOptionalIntParam(parameters, "limit"),
            FocusKey: GetOptionalStringParam(parameters, "focusKey"),
            Include: GetOptionalIntParam(parameters, "include"),
            Depth: GetOptionalIntParam(parameters, "depth"),
            VectorSearch: null,
            Confidence: null
        );

        var result = await handler.HandleAsync(request, ct).ConfigureAwait(false);
        return SemanticToolResponse.FromResult(result);
    }

    private async Task<string> CallDrillAsync(Dictionary<string, object> parameters, CancellationToken ct)
    {
        using var scope = _serviceProvider.CreateScope();
        var handler = scope.ServiceProvider.GetRequiredService<IDrillQueryHandler>();

        // Only id is required; recall is false both when it is absent and when it cannot be
        // parsed.
        var request = new DrillRequest(
            Id: GetStringParam(parameters, "id"),
            ItemKey: GetOptionalStringParam(parameters, "itemKey"),
            Recall: GetOptionalBoolParam(parameters, "recall")
        );

        var result = await handler.HandleAsync(request, ct).ConfigureAwait(false);
        return SemanticToolResponse.FromResult(result);
    }

    private async Task<string> CallLandscapeAsync(Dictionary<string, object> parameters, CancellationToken ct)
    {
        using var scope = _serviceProvider.CreateScope();
        var handler = scope.ServiceProvider.GetRequiredService<ILandscapeQueryHandler>();

        // Every field is optional, so a call with an empty parameter dictionary is valid and the
        // handler receives all nulls.
        var request = new LandscapeRequest(
            Focus: GetOptionalStringParam(parameters, "focus"),
            Query: GetOptionalStringParam(parameters, "query"),
            Limit: GetOptionalIntParam(parameters, "limit"),
            FocusKey: GetOptionalStringParam(parameters, "focusKey"),
            Include: GetOptionalIntParam(parameters, "include"),
            Depth: GetOptionalIntParam(parameters, "depth")
        );

        var result = await handler.HandleAsync(request, ct).ConfigureAwait(false);
        return SemanticToolResponse.FromResult(result);
    }

    private async Task<string> CallExploreAsync(Dictionary<string, object> parameters, CancellationToken ct)
    {
        using var scope = _serviceProvider.CreateScope();
        var handler = scope.ServiceProvider.GetRequiredService<IExploreQueryHandler>();

        // Depth is read as a string here, unlike the integer depth of similar and landscape, so 2
        // and "2" both arrive as "2".
        var request = new ExploreRequest(
            Focus: GetStringParam(parameters, "focus"),
            Type: GetOptionalStringParam(parameters, "type"),
            Depth: GetOptionalStringParam(parameters, "depth"),
            Limit: GetOptionalIntParam(parameters, "limit")
        );

        var result = await handler.HandleAsync(request, ct).ConfigureAwait(false);
        return SemanticToolResponse.FromResult(result);
    }

    private async Task<string> CallRememberAsync(Dictionary<string, object> parameters, CancellationToken ct)
    {
        using var scope = _serviceProvider.CreateScope();
        var handler = scope.ServiceProvider.GetRequiredService<IRememberCommandHandler>();

        // Key and content are required, and type defaults to "memory" when absent. Tags and
        // parentIds pass through as single strings without splitting.
        var request = new RememberRequest(
            Key: GetStringParam(parameters, "key"),
            Content: GetStringParam(parameters, "content"),
            Type: GetOptionalStringParam(parameters, "type") ?? "memory",
            Focus: GetOptionalStringParam(parameters, "focus"),
            Tags: GetOptionalStringParam(parameters, "tags"),
            Category: GetOptionalStringParam(parameters, "category"),
            ParentIds: GetOptionalStringParam(parameters, "parentIds")
        );

        var result = await handler.HandleAsync(request, ct).ConfigureAwait(false);
        return SemanticToolResponse.FromResult(result);
    }

    private async Task<string> CallCursorUpdateAsync(Dictionary<string, object> parameters, CancellationToken ct)
    {
        // The request always carries this bridge's focus key and agent id; any focusKey or agentId
        // parameter the agent sends is ignored.
        using var scope = _serviceProvider.CreateScope();
        var handler = scope.ServiceProvider.GetRequiredService<ICursorUpdateCommandHandler>();

        // Map the "op" parameter to the appropriate CursorUpdateRequest
        var op = GetStringParam(parameters, "op");

        // Default focusKey — _focusKey is the focus name, but the store key is prefixed.
        // CursorUpdateCommandHandler.NormalizeFocusKey adds the prefix for non-plain names.
        var request = new CursorUpdateRequest(
            FocusKey: _focusKey,
            Op: op,
            AgentId: _agentId,
            Content: GetOptionalStringParam(parameters, "content"),
            FindingId: GetOptionalStringParam(parameters, "findingId"),
            OwnerAgentId: GetOptionalStringParam(parameters, "ownerAgentId"),  // For assign_task: target agent ID
            Vote: GetOptionalStringParam(parameters, "vote"),
            Area: GetOptionalStringParam(parameters, "area"),
            BoundaryStatus: GetOptionalStringParam(parameters, "boundaryStatus"),
            TaskId: GetOptionalStringParam(parameters, "taskId")
        );

        var result = await handler.HandleAsync(request, ct).ConfigureAwait(false);
        return SemanticToolResponse.FromResult(result);
    }

    private async Task<string> CallFocusStatusAsync(Dictionary<string, object> parameters, CancellationToken ct)
    {
        using var scope = _serviceProvider.CreateScope();
        var handler = scope.ServiceProvider.GetRequiredService<IFocusStatusQueryHandler>();

        // A focusKey parameter, when given, replaces the bridge's own focus, so the agent can read
        // the status of another focus.
        var request = new FocusStatusRequest(
            FocusKey: GetOptionalStringParam(parameters, "focusKey") ?? _focusKey
        );

        var result = await handler.HandleAsync(request, ct).ConfigureAwait(false);
        return SemanticToolResponse.FromResult(result);
    }

    private static string GetStringParam(Dictionary<string, object> parameters, string key)
    {
        // Any non-null value is accepted and converted with ToString, so a number or an empty
        // string passes. Only an absent key or a null value throws, and ExecuteToolAsync reports
        // that as a failure result.
        if (parameters.TryGetValue(key, out var val) && val != null)
            return val.ToString()!;
        throw new ArgumentException($"Required parameter '{key}' is missing");
    }

    private static string? GetOptionalStringParam(Dictionary<string, object> parameters, string key)
    {
        // Same conversion as GetStringParam, but absence yields null for the request instead of an
        // error.
        if (parameters.TryGetValue(key, out var val) && val != null)
            return val.ToString();
        return null;
    }

    private static int? GetOptionalIntParam(Dictionary<string, object> parameters, string key)
    {
        if (parameters.TryGetValue(key, out var val) && val != null)
        {
            // Tried in order: boxed int, boxed long, a JSON number element, then text parsing.
            // Example: 25, 25L, JSON 25 and "25" all give 25, while "abc" or a missing key give
            // null.
            if (val is int intVal) return intVal;
            if (val is long longVal) return (int)longVal;
            if (val is System.Text.Json.JsonElement je && je.ValueKind == System.Text.Json.JsonValueKind.Number)
                return je.GetInt32();
            if (int.TryParse(val.ToString(), out var parsed)) return parsed;
        }
        return null;
    }

    private static bool GetOptionalBoolParam(Dictionary<string, object> parameters, string key)
    {
        if (parameters.TryGetValue(key, out var val) && val != null)
        {
            // Missing or unparseable values give false, so the handler cannot tell an absent flag
            // from an explicit false. Text such as "True" is parsed case-insensitively, as are
            // JSON string elements, through their ToString text.
            if (val is bool boolVal) return boolVal;
            if (val is System.Text.Json.JsonElement je && je.ValueKind == System.Text.Json.JsonValueKind.True) return true;
            if (val is System.Text.Json.JsonElement je2 && je2.ValueKind == System.Text.Json.JsonValueKind.False) return false;
            if (bool.TryParse(val.ToString(), out var parsed)) return parsed;
        }
        return false;
    }
}
