/*
 * Decides whether an Active cursor's agent runs in-process and, if so, runs it as a
 * fire-and-forget background task. SpawnAgentAsync returns without touching the cursor in four
 * cases: the driver is the "bridge" provider, no injected provider matches the driver's id, the
 * provider reports unavailable, or the availability check throws. Otherwise it copies the driver
 * settings and starts a task. That task marks the agent busy, opens its own DI scope and builds an
 * AmbientToolBridge. It then runs the provider under a timeout linked to the caller's token and
 * completes the cursor through ICursorUpdateCommandHandler. Finally it releases any credit lease
 * and marks the agent available.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Handlers;
using ValraVan.Application.Abstractions.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure
{
    /// <summary>
    /// Spawns in-process lab agents as Tasks when a cursor becomes Active.
    /// Resolves the agent's LLM provider to select the execution strategy:
    /// <list type="bullet">
    /// <item>If the provider is registered in DI and available → in-process agent execution</item>
    /// <item>If the provider is unavailable or not registered → cursor stays Active,
    ///   where <see cref="AgentRunnerWorker"/> picks it up via ACP</item>
    /// </list>
    /// Thin coordinator: IAgentProvider owns the LLM loop, AmbientToolBridge
    /// owns tool resolution + execution + audit.
    /// </summary>
    public class AgentSpawnManager
    {
        /// <summary>
        /// Every registered provider; the first one whose ProviderId matches the cursor's driver is
        /// used.
        /// </summary>
        private readonly IEnumerable<IAgentProvider> _providers;
        /// <summary>
        /// Each spawned run creates its own scope from this factory, and that scope is disposed
        /// only when the run ends.
        /// </summary>
        private readonly IServiceScopeFactory _scopeFactory;
        /// <summary>
        /// Optional; when null, the busy and available bookkeeping around a run is skipped
        /// entirely.
        /// </summary>
        private readonly IAgentRegistry? _agentRegistry;
        /// <summary>
        /// Optional; when null, no lease release and no reclaim check happen after a run.
        /// </summary>
        private readonly IAgentCreditLedger? _creditLedger;
        private readonly ILogger<AgentSpawnManager> _logger;

        public AgentSpawnManager(
            IEnumerable<IAgentProvider> providers,
            IServiceScopeFactory scopeFactory,
            ILogger<AgentSpawnManager> logger,
            IAgentRegistry? agentRegistry = null,
            IAgentCreditLedger? creditLedger = null)
        {
            // Providers, scope factory and logger are required, while the registry and ledger may
            // legitimately be null.
            _providers = providers ?? throw new ArgumentNullException(nameof(providers));
            _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _agentRegistry = agentRegistry;
            _creditLedger = creditLedger;
        }

        /// <summary>
        /// Spawn an agent for an active blackboard cursor.
        /// Checks provider availability first. If the provider is unavailable,
        /// the cursor is left Active for ACP fallback by AgentRunnerWorker.
        /// </summary>
        public async Task SpawnAgentAsync(string focusKey, FocusCursorData cursor, CancellationToken ct)
        {
            // A missing driver is the only case here that throws; every other reason not to spawn
            // returns quietly.
            if (cursor.Driver == null)
            {
                throw new InvalidOperationException("Cannot spawn agent: cursor has no driver config");
            }

            // The comparison ignores case, so "Bridge" or "BRIDGE" also return here, before any
            // provider lookup.
            if (string.Equals(cursor.Driver.ProviderId, "bridge", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogDebug(
                    "Cursor {AgentId} drives the bridge dispatch path; not an in-process spawn",
                    cursor.AgentId);
                return;
            }

            // This comparison is ordinal and case-sensitive, unlike the bridge check above; if
            // several providers share an id, the first in enumeration order wins.
            var provider = _providers.FirstOrDefault(p => p.ProviderId == cursor.Driver.ProviderId);

            // Provider not found or unavailable — leave cursor Active for ACP fallback
            if (provider is null)
            {
                _logger.LogInformation(
                    "No in-process provider for '{ProviderId}', cursor {AgentId} stays Active for AgentRunnerWorker dispatch",
                    cursor.Driver.ProviderId, cursor.AgentId);
                return;
            }

            // A false result and an exception are handled alike, by logging and returning.
            // Cancellation of ct during the check is also caught here, so it returns instead of
            // propagating.
            try
            {
                var available = await provider.IsAvailableAsync(ct).ConfigureAwait(false);
                if (!available)
                {
                    _logger.LogInformation(
                        "Provider '{ProviderId}' unavailable, cursor {AgentId} stays Active for ACP fallback",
                        cursor.Driver.ProviderId, cursor.AgentId);
                    return;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Provider '{ProviderId}' availability check failed, cursor {AgentId} stays Active for ACP fallback",
                    cursor.Driver.ProviderId, cursor.AgentId);
                return;
            }

            // Capture values for closure
            var agentId = cursor.AgentId;
            var modelTier = cursor.ModelTier;
            var driverProviderId = cursor.Driver.ProviderId;
            var driverInstruction = cursor.Driver.Instruction;
            var driverMaxToolCalls = cursor.Driver.MaxToolCalls;
            var driverTimeoutMs = cursor.Driver.TimeoutMs;
            var driverToolAllowlist = cursor.Driver.ToolAllowlist;
            var driverRunId = cursor.Driver.RunId;

            // The task is discarded, so SpawnAgentAsync returns once it is queued and nothing
            // observes its exceptions; that is why each step inside catches its own. Passing ct
            // means an already-cancelled token keeps the delegate from running at all, so no busy
            // mark, completion or cleanup happens.
            _ = Task.Run(async () =>
            {
                // Started before the registry call and handed to the bridge, so the elapsed time
                // the bridge sees includes the busy-marking step.
                var sw = Stopwatch.StartNew();

                // Mark agent as busy in registry
                if (_agentRegistry is not null)
                {
                    try
                    {
                        // When the driver has no RunId the agent id is used as the run id. A
                        // registry failure is only logged, and the run continues.
                        await _agentRegistry.SetBusyAsync(agentId, focusKey, driverRunId ?? agentId).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to mark agent {AgentId} as busy in registry", agentId);
                    }
                }

                // Disposed when the lambda exits, after the finally block, so services resolved
                // from it stay usable through all cleanup below.
                using var scope = _scopeFactory.CreateScope();
                var cursorStore = scope.ServiceProvider.GetRequiredService<IFocusCursorStore>();
                var auditStore = scope.ServiceProvider.GetRequiredService<IFocusAuditStore>();

                try
                {
                    // Resolve budget options
                    var options = scope.ServiceProvider.GetService<IOptions<AgentBudgetOptions>>()?.Value
                        ?? new AgentBudgetOptions();

                    // Construct the shared bridge — owns tool resolution,
                    // audit logging, and budget enforcement
                    var bridge = new AmbientToolBridge(
                        scope.ServiceProvider,
                        cursorStore,
                        auditStore,
                        _logger,
                        focusKey,
                        agentId,
                        driverToolAllowlist,
                        options,
                        sw,
                        driverTimeoutMs);

                    // Execute via the resolved provider (owns the LLM loop)
                    using var timeoutCts = new CancellationTokenSource(driverTimeoutMs);
                    // Cancels on whichever comes first, the driver timeout or the caller's ct. For
                    // example, TimeoutMs 30000 fires 30 s after the source above is created, which
                    // is later than the stopwatch start. A value below -1 makes that constructor
                    // throw, which the general catch reports as the run's error.
                    using var linked = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, ct);

                    var request = new AgentExecutionRequest
                    {
                        FocusKey = focusKey,
                        AgentId = agentId,
                        Instruction = driverInstruction,
                        ModelTier = modelTier,
                        MaxToolCalls = driverMaxToolCalls,
                        TimeoutMs = driverTimeoutMs,
                    };

                    _logger.LogInformation(
                        "Agent {AgentId} starting on focus {FocusKey} with provider {ProviderId}",
                        agentId, focusKey, driverProviderId);

                    // Written before the provider runs; if this append fails, the general catch
                    // completes the cursor with that exception's message.
                    await auditStore.AppendAsync(focusKey, new FocusAuditEntry
                    {
                        AgentId = agentId,
                        Action = "agent_started",
                        Details = $"Provider={driverProviderId}, ModelTier={modelTier}, MaxToolCalls={driverMaxToolCalls}"
                    }).ConfigureAwait(false);

                    // Cancellation from either token source surfaces as OperationCanceledException
                    // and is caught below.
                    var result = await provider.ExecuteAsync(request, bridge, linked.Token).ConfigureAwait(false);

                    sw.Stop();

                    // Update cursor via handler for session-safe SSE broadcast
                    var handler = scope.ServiceProvider.GetRequiredService<ICursorUpdateCommandHandler>();
                    // Synthesis, error, tool-call count and tokens are forwarded from the result,
                    // while result.Status is only logged.
                    var completeReq = new CursorUpdateRequest(
                        FocusKey: focusKey,
                        Op: "complete_cursor",
                        AgentId: agentId,
                        Synthesis: result.Synthesis,
                        CompletionError: result.Error,
                        ToolCallCount: result.ToolCallCount,
                        TokensUsed: result.TokensUsed);
                    // Completion goes through the handler rather than straight to cursorStore, per
                    // the comment above.
                    await handler.HandleAsync(completeReq).ConfigureAwait(false);

                    _logger.LogInformation(
                        "Agent {AgentId} completed on focus {FocusKey}: {Status}, {ToolCalls} tool calls in {Duration}ms",
                        agentId, focusKey, result.Status, result.ToolCallCount, sw.ElapsedMilliseconds);
                }
                catch (OperationCanceledException)
                {
                    sw.Stop();
                    _logger.LogWarning(
                        "Agent {AgentId} timed out on focus {FocusKey} after {Duration}ms",
                        agentId, focusKey, sw.ElapsedMilliseconds);

                    // Any OperationCanceledException lands here, including a cancelled caller
                    // token, and all are recorded with the same "Timed out" error.
                    await CompleteCursorViaHandlerAsync(scope.ServiceProvider, focusKey, agentId, error: "Timed out").ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    sw.Stop();
                    _logger.LogError(ex,
                        "Agent {AgentId} failed on focus {FocusKey} after {Duration}ms",
                        agentId, focusKey, sw.ElapsedMilliseconds);

                    // The exception message becomes CompletionError; synthesis and counts are left
                    // null.
                    await CompleteCursorViaHandlerAsync(scope.ServiceProvider, focusKey, agentId, error: ex.Message).ConfigureAwait(false);
                }
                finally
                {
                    // Release any pool lease held by this agent
                    if (_creditLedger is not null)
                    {
                        try
                        {
                            // Looks up the agent's lease id, then the lease itself, and releases
                            // it on behalf of the BorrowerId stored on that lease.
                            var leaseId = await _creditLedger.GetLeaseIdByAgentAsync(agentId).ConfigureAwait(false);
                            if (leaseId is not null)
                            {
                                var lease = await _creditLedger.GetLeaseAsync(leaseId).ConfigureAwait(false);
                                if (lease is not null)
                                {
                                    await _creditLedger.ReleaseLeaseAsync(leaseId, lease.BorrowerId).ConfigureAwait(false);
                                    _logger.LogInformation("Released pool lease {LeaseId} for agent {AgentId}", leaseId, agentId);
                                }
                            }

                            // Check for reclaim — another agent wants this agent's confiscated credits
                            var reclaimLeaseId = await _creditLedger.CheckAndClearReclaimAsync(agentId).ConfigureAwait(false);
                            // The reclaim check runs whether or not a lease was found above.
                            if (reclaimLeaseId is not null)
                            {
                                _logger.LogInformation(
                                    "Agent {AgentId} reclaimed by owner {OwnerId} after task completion",
                                    agentId, reclaimLeaseId);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A single catch covers both steps, so a failure while releasing the
                            // lease skips the reclaim check.
                            _logger.LogWarning(ex, "Failed to release lease/check reclaim for agent {AgentId}", agentId);
                        }
                    }

                    // Mark agent as available in registry
                    if (_agentRegistry is not null)
                    {
                        try
                        {
                            // Runs on success, failure and cancellation alike, and always after
                            // the ledger cleanup.
                            await _agentRegistry.SetAvailableAsync(agentId).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Failed to mark agent {AgentId} as available in registry", agentId);
                        }
                    }
                }
            }, ct);
        }

        /// <summary>
        /// Complete the agent's cursor via the command handler for session-safe SSE broadcast.
        /// Used in catch/timeout paths where the bridge may not have broadcast the update.
        /// </summary>
        private static async Task CompleteCursorViaHandlerAsync(
            IServiceProvider sp, string focusKey, string agentId,
            string? synthesis = null, string? error = null,
            int? toolCallCount = null, int? tokensUsed = null)
        {
            // Every error is swallowed so that a failed completion cannot escape from the catch
            // blocks of the background task.
            try
            {
                // Resolved from the run's still-open scope passed in by the caller.
                var handler = sp.GetRequiredService<ICursorUpdateCommandHandler>();
                var req = new CursorUpdateRequest(
                    FocusKey: focusKey,
                    Op: "complete_cursor",
                    AgentId: agentId,
                    Synthesis: synthesis,
                    CompletionError: error,
                    ToolCallCount: toolCallCount,
                    TokensUsed: tokensUsed);
                await handler.HandleAsync(req).ConfigureAwait(false);
            }
            catch
            {
                // Don't throw — this is best-effort cleanup in a catch/finally block
            }
        }
    }
}
