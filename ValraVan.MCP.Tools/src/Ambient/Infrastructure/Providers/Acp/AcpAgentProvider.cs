using System.Diagnostics;
using ValraVan.Acp;
using ValraVan.Application.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure.Providers.Acp;

/// <summary>
/// Agent provider that connects to an external ACP agent process.
/// </summary>
public class AcpAgentProvider : IAgentProvider
{
    /// <summary>
    /// Shared with other callers, and keyed by host:port, each key holding one client and its
    /// session id.
    /// </summary>
    private readonly AcpConnectionPool _connectionPool;
    /// <summary>
    /// May be null, in which case every request goes to the default host and port.
    /// </summary>
    private readonly IAgentRegistry    _agentRegistry;
    private readonly AcpProviderSettings _settings;
    private readonly ILogger<AcpAgentProvider> _logger;

    public string ProviderId => "acp";

    public AcpAgentProvider(
        AcpConnectionPool                    connectionPool,
        IOptions<AgentProviderOptions>       options,
        ILogger<AcpAgentProvider>            logger,
        IAgentRegistry?                      agentRegistry = null)
    {
        _connectionPool = connectionPool ?? throw new ArgumentNullException(nameof(connectionPool));
        // A missing options object or Acp section gives default settings instead of throwing.
        _settings = options?.Value.Acp ?? new AcpProviderSettings();
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _agentRegistry = agentRegistry;
    }

    public async Task<AgentExecutionResult> ExecuteAsync(
        AgentExecutionRequest request,
        IAgentToolBridge? toolBridge,
        CancellationToken cancellationToken = default)
    {
        if (!_settings.Enabled)
        {
            return new AgentExecutionResult { Status = "Failed", Error = "ACP provider is not enabled" };
        }

        // With no registry or an unknown agent, agentCard is null and both fallbacks below apply.
        var agentCard = _agentRegistry is not null
            ? await _agentRegistry.GetAsync(request.AgentId, cancellationToken).ConfigureAwait(false)
            : null;

        var acpHost = agentCard?.Connection?.AcpHost ?? "127.0.0.1";
        var acpPort = agentCard?.Connection?.AcpPort ?? 3100;

        var sw = Stopwatch.StartNew();
        var toolCallCount = 0;

        // Checked before any connection attempt, so a zero budget never starts a process.
        if (request.MaxToolCalls == 0)
        {
            _logger.LogError(
                "Agent {AgentId} requested a zero tool-call budget, which the ACP " +
                "provider cannot enforce — an ACP agent runs its own tool loop. Use " +
                "a provider that owns the loop (claude) for work that must not call tools.",
                request.AgentId);

            return new AgentExecutionResult
            {
                Status   = "Failed",
                Error    = "The ACP provider cannot honour a zero tool-call budget; the " +
                           "agent controls its own tools. Use an in-process provider for " +
                           "tool-free work.",
                Duration = TimeSpan.Zero
            };
        }

        try
        {
            var client   = await _connectionPool.GetOrCreateAsync(acpHost, acpPort, cancellationToken).ConfigureAwait(false);
            // Read after GetOrCreateAsync so it matches the entry that call returned. A freshly
            // started process has no session yet.
            var sessionId = _connectionPool.GetSessionId(acpHost, acpPort);

            if (sessionId is null)
            {
                var mcpServers = new List<AcpMcpServer>();
                // The MCP server is offered only when a URL is configured. The bearer header is
                // added only for a non-blank token.
                if (!string.IsNullOrEmpty(_settings.McpServerUrl))
                {
                    mcpServers.Add(new AcpMcpServer(
                        Name: "valravan",
                        Url: _settings.McpServerUrl,
                        Headers: string.IsNullOrWhiteSpace(_settings.McpServerToken)
                            ? null
                            : new Dictionary<string, string> { ["Authorization"] = $"Bearer {_settings.McpServerToken}" },
                        Transport: "http"));
                }

                var sessionResult = await client.NewSessionAsync(
                    Environment.CurrentDirectory,
                    mcpServers,
                    cancellationToken).ConfigureAwait(false);
                sessionId = sessionResult.SessionId;
                // Stored so the next request to this host and port skips session creation.
                _connectionPool.SetSessionId(acpHost, acpPort, sessionId);
            }

            var prompt = BuildPrompt(request);
            _logger.LogInformation(
                "ACP agent {AgentId} starting prompt on {Host}:{Port} session {SessionId}",
                request.AgentId, acpHost, acpPort, sessionId);

            // This limit covers only the prompt, not connecting or creating the session.
            using var subTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(_settings.DefaultTimeoutSeconds));
            // Either the timeout or the caller's cancellation ends the prompt, and both surface as
            // OperationCanceledException.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(subTimeout.Token, cancellationToken);

            var promptResult = await client.PromptAsync(
                sessionId,
                prompt,
                update =>
                {
                    // Counts only tool_start updates (the client's name for an agent's tool_call), so
                    // a tool call counts once however many updates it produces.
                    if (update.Type == "tool_start")
                        toolCallCount++;
                    _logger.LogDebug("ACP update: {Type} ({ToolName})", update.Type, update.ToolName);
                    return Task.CompletedTask;
                },
                linkedCts.Token).ConfigureAwait(false);

            sw.Stop();

            return new AgentExecutionResult
            {
                Status = promptResult.Completed ? "Completed" : "Failed",
                ToolCallCount = toolCallCount,
                TokensUsed = promptResult.InputTokens + promptResult.OutputTokens,
                // A failed turn carries no synthesis, so callers that read Synthesis ?? Error see the error.
                Synthesis = promptResult.Completed ? promptResult.Text : null!,
                Error = promptResult.Error,
                Duration = sw.Elapsed
            };
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation also lands here and is reported as a timeout. The seconds in the
            // message span the whole execution, including connecting.
            sw.Stop();
            return new AgentExecutionResult
            {
                Status = "TimedOut",
                ToolCallCount = toolCallCount,
                Error = $"ACP prompt timed out after {sw.Elapsed.TotalSeconds:F0}s",
                Duration = sw.Elapsed
            };
        }
        catch (Exception ex)
        {
            sw.Stop();
            // Covers failures in connecting, initializing, creating the session or prompting. Tool
            // calls counted before the failure are still reported.
            _logger.LogError(ex, "ACP agent {AgentId} execution failed", request.AgentId);
            return new AgentExecutionResult
            {
                Status = "Failed",
                ToolCallCount = toolCallCount,
                Duration = sw.Elapsed,
                Error = ex.Message
            };
        }
    }

    public async Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
    {
        if (!_settings.Enabled) return false;
        // Probes only the default endpoint, never a registry-supplied one. When nothing is pooled
        // there, this starts and disposes a throwaway process.
        return await _connectionPool.ProbeAsync("127.0.0.1", 3100, cancellationToken).ConfigureAwait(false);
    }

    private static string BuildPrompt(AgentExecutionRequest request)
    {
        // The focus key and agent id are inserted as plain text ahead of the instruction.
        return $"You are working on focus '{request.FocusKey}' as agent '{request.AgentId}'.\n\n" +
               $"{request.Instruction}\n\n" +
               "When done, summarize your findings concisely.";
    }
}
