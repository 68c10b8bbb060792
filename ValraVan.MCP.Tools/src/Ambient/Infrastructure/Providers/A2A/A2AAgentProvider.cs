/*
 * Sends an agent's instruction to a remote agent as one JSON-RPC "message/send" POST and turns the
 * reply into an AgentExecutionResult. The endpoint comes from the agent card held by the optional
 * registry. A disabled provider, or an agent with no endpoint, fails before any HTTP traffic.
 * Errors inside the HTTP exchange come back as results with Status "Failed" or "TimedOut" rather
 * than as exceptions. Availability reflects only the enabled setting.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Application.Abstractions;
using ValraVan.SharedKernel;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure.Providers.A2A;

public class A2AAgentProvider : IAgentProvider
{
    private readonly IAgentRegistry? _agentRegistry;
    private readonly HttpClient _httpClient;
    private readonly A2aProviderSettings _settings;
    private readonly ILogger<A2AAgentProvider> _logger;

    public string ProviderId => "a2a";

    public A2AAgentProvider(
        IHttpClientFactory httpClientFactory,
        IOptions<AgentProviderOptions> options,
        ILogger<A2AAgentProvider> logger,
        IAgentRegistry? agentRegistry = null)
    {
        _httpClient = httpClientFactory?.CreateClient("a2a")
            ?? throw new ArgumentNullException(nameof(httpClientFactory));

        // Null options or a null A2a section fall back to default settings instead of throwing,
        // unlike a null factory or logger.
        _settings = options?.Value.A2a ?? new A2aProviderSettings();

        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Without a registry no endpoint can be resolved, so every ExecuteAsync call returns the
        // no-endpoint failure.
        _agentRegistry = agentRegistry;
    }

    public async Task<AgentExecutionResult> ExecuteAsync(
        AgentExecutionRequest request,
        IAgentToolBridge toolBridge,
        CancellationToken cancellationToken = default)
    {
        // Checked before the registry lookup, so a disabled provider does no lookup and no network
        // call.
        if (!_settings.Enabled)
        {
            return new AgentExecutionResult
            {
                Status = "Failed",
                Error = "A2A provider is not enabled"
            };
        }

        string? endpoint = null;
        if (_agentRegistry != null)
        {
            // This lookup sits outside the try block, so its exceptions reach the caller instead
            // of becoming a Failed result.
            var card = await _agentRegistry.GetAsync(request.AgentId, cancellationToken).ConfigureAwait(false);
            endpoint = card?.Connection?.A2aEndpoint;
        }

        // A missing card, a missing Connection and an empty endpoint all end up here.
        if (string.IsNullOrEmpty(endpoint))
        {
            return new AgentExecutionResult
            {
                Status = "Failed",
                Error = $"No A2A endpoint found for agent '{request.AgentId}'"
            };
        }

        var sw = Stopwatch.StartNew();

        try
        {
            _logger.LogInformation(
                "A2A agent {AgentId} starting message/send to {Endpoint}",
                request.AgentId,
                endpoint);

            // The JSON-RPC id is fixed at 1, while the message id is a fresh Guid on each call;
            // the instruction is sent as the only text part.
            var requestBody = new
            {
                jsonrpc = "2.0",
                id = 1,
                method = "message/send",
                @params = new
                {
                    message = new
                    {
                        id = Guid.NewGuid().ToString(),
                        role = "user",
                        parts = new[]
                        {
                            new { type = "text", text = request.Instruction }
                        }
                    }
                }
            };

            // The linked token lets either the configured timeout or the caller's token cancel
            // both the POST and the body read.
            using var timeoutCts = new CancellationTokenSource(
                TimeSpan.FromSeconds(_settings.DefaultTimeoutSeconds));
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                timeoutCts.Token, cancellationToken);

            var response = await _httpClient.PostAsJsonAsync(endpoint, requestBody, SafeJson.CamelCase, linkedCts.Token)
                .ConfigureAwait(false);

            // A non-success status throws HttpRequestException, which the general catch reports as
            // Failed with that exception's message.
            response.EnsureSuccessStatusCode();

            var responseContent = await response.Content.ReadAsStringAsync(linkedCts.Token).ConfigureAwait(false);

            using var json = SafeJson.Parse(responseContent);
            var responseRoot = json.RootElement;

            // Stopped after parsing, so Duration covers the request, the body read and the parse.
            sw.Stop();

            // A JSON-RPC error object wins even on an HTTP success status; without a "message"
            // property, fallback text is used.
            if (responseRoot.TryGetProperty("error", out var error))
            {
                var errorMsg = error.TryGetProperty("message", out var msg)
                    ? msg.GetString()
                    : "Unknown A2A error";

                return new AgentExecutionResult
                {
                    Status = "Failed",
                    Error = errorMsg,
                    Duration = sw.Elapsed
                };
            }

            string? synthesis = null;
            // Only the text of the first part under result.status.message is kept. A missing step
            // leaves Synthesis null but the status stays Completed. A step that is not an object
            // or array throws and is reported as Failed.
            if (responseRoot.TryGetProperty("result", out var result) &&
                result.TryGetProperty("status", out var status) &&
                status.TryGetProperty("message", out var msgObj) &&
                msgObj.TryGetProperty("parts", out var parts) &&
                parts.GetArrayLength() > 0)
            {
                var firstPart = parts[0];
                synthesis = firstPart.TryGetProperty("text", out var textProp)
                    ? textProp.GetString()
                    : null;
            }

            return new AgentExecutionResult
            {
                Status = "Completed",
                Synthesis = synthesis,
                Duration = sw.Elapsed
            };
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation also lands here because the tokens are linked, so it too is
            // reported as TimedOut. The message rounds elapsed seconds, e.g. 29.6 s becomes "30s".
            sw.Stop();
            return new AgentExecutionResult
            {
                Status = "TimedOut",
                Duration = sw.Elapsed,
                Error = $"A2A message/send timed out after {sw.Elapsed.TotalSeconds:F0}s"
            };
        }
        catch (Exception ex)
        {
            sw.Stop();
            // Only this general failure path logs an error; the timeout path returns without
            // logging.
            _logger.LogError(ex, "A2A agent {AgentId} execution failed", request.AgentId);
            return new AgentExecutionResult
            {
                Status = "Failed",
                Duration = sw.Elapsed,
                Error = ex.Message
            };
        }
    }

    public Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
    {
        // Reports the configured flag only, without probing the registry or any endpoint.
        return Task.FromResult(_settings.Enabled);
    }
}
