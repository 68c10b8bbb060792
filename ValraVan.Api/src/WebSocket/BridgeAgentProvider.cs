using System.Diagnostics;
using System.Text.Json;
using ValraVan.Application.Abstractions;
using Microsoft.Extensions.Logging;

namespace ValraVan.Api.WebSocket;

/// <summary>
/// The chat-routing leg of the agent-provider abstraction.
///
/// Dispatches a focus-chat prompt to a bridge-connected desktop agent through the
/// <see cref="IBridgeGateway"/> and waits for the correlated completion.
///
/// The agent owns tool use: <paramref name="toolBridge"/> is not called back
/// through by this provider.
/// </summary>
public sealed class BridgeAgentProvider : IAgentProvider
{
    /// <summary>Provider id reported by <see cref="ProviderId"/>.</summary>
    public const string Id = "bridge";

    /// <summary>
    /// Prefixed onto the session id of every prompt this provider dispatches, so a
    /// prompt routed back into this provider is recognised and refused instead of
    /// re-entering itself indefinitely.
    /// </summary>
    public const string FocusPrefix = "agent-provider:";

    private readonly IBridgeGateway _gateway;
    private readonly IAgentRegistry _registry;
    private readonly BridgePromptCorrelator _correlator;
    private readonly ILogger<BridgeAgentProvider> _logger;

    public BridgeAgentProvider(
        IBridgeGateway gateway,
        IAgentRegistry registry,
        BridgePromptCorrelator correlator,
        ILogger<BridgeAgentProvider> logger)
    {
        _gateway = gateway;
        _registry = registry;
        _correlator = correlator;
        _logger = logger;
    }

    public string ProviderId => Id;

    public async Task<AgentExecutionResult> ExecuteAsync(
        AgentExecutionRequest request,
        IAgentToolBridge? toolBridge,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var sw = Stopwatch.StartNew();

        // A prefixed focus key means this prompt was already dispatched by this provider; sending
        // it again would loop through the bridge indefinitely.
        if (request.FocusKey.StartsWith(FocusPrefix, StringComparison.Ordinal))
        {
            _logger.LogError(
                "Refusing re-entrant bridge dispatch for focus {FocusKey} — something routed a bridge-provider prompt back into the bridge provider.",
                request.FocusKey);
            return new AgentExecutionResult
            {
                Status = "Failed",
                Error = "Re-entrant bridge dispatch refused.",
                Duration = sw.Elapsed
            };
        }

        var agents = await _registry.GetAvailableAsync(ct: cancellationToken).ConfigureAwait(false);
        // Falls back to the first available agent when the requested id is absent or unmatched, so
        // a stale or empty AgentId still gets an answer from some connected agent.
        var agent = agents.FirstOrDefault(a => string.Equals(a.AgentId, request.AgentId, StringComparison.OrdinalIgnoreCase))
                    ?? (agents.Count > 0 ? agents[0] : null);
        if (agent == null)
        {
            return new AgentExecutionResult
            {
                Status = "Failed",
                Error = "No bridge-connected agent is available.",
                Duration = sw.Elapsed
            };
        }

        // A zero budget is only logged, not enforced: the agent decides its own tool use, so the
        // request still goes out.
        if (request.MaxToolCalls == 0)
        {
            _logger.LogDebug(
                "Bridge provider cannot enforce a zero-tool budget; agent {AgentId}'s own permission config governs what it may do.",
                agent.AgentId);
        }

        // Fold the caller's system prompt in ahead of the seed instruction.
        var instruction = string.IsNullOrWhiteSpace(request.SystemPrompt)
            ? request.Instruction
            : $"{request.SystemPrompt}\n\n{request.Instruction}";

        // A fresh id per call keeps concurrent prompts from completing each other's waits.
        var correlationId = $"agent-provider-{Guid.NewGuid():N}";
        // Registered before sending so a reply that arrives faster than the send returns is still
        // caught.
        var awaitTask = _correlator.RegisterAsync(correlationId);
        try
        {
            await _gateway.SendPromptAsync(
                agentId: agent.AgentId,
                prompt: instruction,
                focusKey: FocusPrefix + request.FocusKey,
                requestId: correlationId,
                ct: cancellationToken).ConfigureAwait(false);

            // WaitAsync throws TimeoutException after TimeoutMs, handled below; cancellation
            // propagates as OperationCanceledException and is not turned into a result.
            var completion = await awaitTask
                .WaitAsync(TimeSpan.FromMilliseconds(request.TimeoutMs), cancellationToken)
                .ConfigureAwait(false);

            sw.Stop();
            // Any status other than Completed, compared case-insensitively, becomes Failed,
            // keeping the agent's error text when one is given.
            return string.Equals(completion.Status, "Completed", StringComparison.OrdinalIgnoreCase)
                ? new AgentExecutionResult { Status = "Completed", Synthesis = completion.Text, Duration = sw.Elapsed }
                : new AgentExecutionResult
                {
                    Status = "Failed",
                    Error = completion.Error ?? $"The bridge agent reported '{completion.Status}'.",
                    Duration = sw.Elapsed
                };
        }
        catch (TimeoutException)
        {
            return new AgentExecutionResult
            {
                Status = "TimedOut",
                Error = $"No answer from bridge agent {agent.AgentId} within {request.TimeoutMs}ms.",
                Duration = sw.Elapsed
            };
        }
        finally
        {
            // Runs on success, timeout, cancellation and send failure alike, so no registration
            // outlives its call.
            _correlator.Forget(correlationId);
        }
    }

    /// <summary>
    /// A bridge-connected agent counts as available. This probe only reports
    /// whether there is anything to talk to.
    /// </summary>
    public async Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var agents = await _registry.GetAvailableAsync(ct: cancellationToken).ConfigureAwait(false);
            return agents.Count > 0;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Bridge provider availability probe failed");
            return false;
        }
    }
}
