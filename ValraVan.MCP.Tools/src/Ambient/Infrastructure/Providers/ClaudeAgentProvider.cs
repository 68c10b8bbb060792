/*
 * Runs one agent request as a loop of Claude Messages API calls. Each round posts the whole
 * conversation so far and adds up token usage. It then either returns the reply's text or runs
 * every requested tool through the bridge and appends the answers as a new user turn. The
 * conversation is one local JsonArray that grows by an assistant turn and a user turn per tool
 * round. A timeout and the caller's cancellation share one linked token, and every exit goes
 * through the local Done function.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ValraVan.Application.Abstractions;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure.Providers;

/// <summary>
/// In-process agent over the Claude Messages API. It owns the tool loop: every <c>tool_use</c>
/// block is run through the <see cref="IAgentToolBridge"/> and answered with a <c>tool_result</c>,
/// until the model ends its turn, the tool-call budget is spent or the timeout passes.
/// </summary>
public class ClaudeAgentProvider : IAgentProvider
{
    private readonly HttpClient _httpClient;
    private readonly ClaudeProviderSettings _settings;
    private readonly ILogger<ClaudeAgentProvider> _logger;

    public string ProviderId => "claude";

    public ClaudeAgentProvider(
        IHttpClientFactory httpClientFactory,
        IOptions<AgentProviderOptions> options,
        ILogger<ClaudeAgentProvider> logger)
    {
        // A null factory or logger throws; missing options or a missing Claude section fall back
        // to a new settings object instead.
        _httpClient = httpClientFactory?.CreateClient("claude") ?? throw new ArgumentNullException(nameof(httpClientFactory));
        _settings = options?.Value.Claude ?? new ClaudeProviderSettings();
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(_settings.Enabled && !string.IsNullOrWhiteSpace(_settings.ApiKey));

    public async Task<AgentExecutionResult> ExecuteAsync(
        AgentExecutionRequest request,
        IAgentToolBridge toolBridge,
        CancellationToken cancellationToken = default)
    {
        // Unavailability is reported as a Failed result, not an exception.
        if (!await IsAvailableAsync(cancellationToken).ConfigureAwait(false))
            return new AgentExecutionResult { Status = "Failed", Error = "Claude provider is not enabled or has no API key" };

        // An unmapped tier is sent as the model name itself, e.g. tier "fast" with no mapping
        // entry goes out as model "fast".
        var model = _settings.ModelMapping.TryGetValue(request.ModelTier, out var mapped) ? mapped : request.ModelTier;
        var tools = new JsonArray();
        foreach (var t in toolBridge.GetAvailableTools())
        {
            // Each tool is advertised with an open object schema, so the model may send any
            // properties and checking them is left to the bridge.
            tools.Add(new JsonObject
            {
                ["name"] = t.Name,
                ["description"] = t.Description,
                ["input_schema"] = new JsonObject { ["type"] = "object", ["additionalProperties"] = true }
            });
        }
        var messages = new JsonArray { new JsonObject { ["role"] = "user", ["content"] = request.Instruction } };

        var sw = Stopwatch.StartNew();
        var toolCalls = 0;
        var tokens = 0;
        // The timeout spans the whole loop, including tool calls, not each HTTP request.
        using var timeout = new CancellationTokenSource(request.TimeoutMs);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token, cancellationToken);
        try
        {
            while (true)
            {
                // Messages and tools are deep-cloned because a JsonNode can have only one parent,
                // and attaching the same array to the next round's body would throw.
                var body = new JsonObject
                {
                    ["model"] = model,
                    ["max_tokens"] = _settings.DefaultMaxTokens,
                    ["messages"] = messages.DeepClone()
                };
                if (!string.IsNullOrEmpty(request.SystemPrompt)) body["system"] = request.SystemPrompt;
                // With the budget spent the model is asked without tools, so it has to conclude.
                if (toolCalls < request.MaxToolCalls && tools.Count > 0) body["tools"] = tools.DeepClone();

                // Trimming '/' keeps an endpoint with a trailing slash from producing a doubled
                // slash before the path.
                using var http = new HttpRequestMessage(HttpMethod.Post, _settings.Endpoint.TrimEnd('/') + "/v1/messages")
                {
                    Content = JsonContent.Create(body)
                };
                http.Headers.Add("x-api-key", _settings.ApiKey);
                http.Headers.Add("anthropic-version", _settings.ApiVersion);
                using var response = await _httpClient.SendAsync(http, linked.Token).ConfigureAwait(false);
                // The body is read before the status check so the failure message can carry the
                // API's own error text.
                var json = await response.Content.ReadAsStringAsync(linked.Token).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    return Done("Failed", null, $"Claude API returned {(int)response.StatusCode}: {json}");

                var reply = JsonNode.Parse(json)!;
                // A reply without usage counts as zero tokens.
                var input = reply["usage"]?["input_tokens"]?.GetValue<int>() ?? 0;
                var output = reply["usage"]?["output_tokens"]?.GetValue<int>() ?? 0;
                tokens += input + output;
                // The bridge gets each round's amounts, while tokens keeps the running total.
                await toolBridge.ReportTokenUsageAsync(input, output, linked.Token).ConfigureAwait(false);

                var content = reply["content"]?.AsArray() ?? new JsonArray();
                var toolUses = content.Where(b => (string?)b?["type"] == "tool_use").ToList();
                // Any other stop reason ends the run, e.g. "max_tokens" still returns whatever
                // text came back as Completed.
                if ((string?)reply["stop_reason"] != "tool_use" || toolUses.Count == 0)
                {
                    var text = string.Join("\n", content.Where(b => (string?)b?["type"] == "text").Select(b => (string?)b!["text"]));
                    return Done("Completed", text, null);
                }

                // The full assistant content, tool_use blocks included, goes back to the API so
                // the tool_result blocks can refer to their ids.
                messages.Add(new JsonObject { ["role"] = "assistant", ["content"] = content.DeepClone() });
                var results = new JsonArray();
                foreach (var use in toolUses)
                {
                    // The budget is checked only before a request, so one round asking for four
                    // tools with three calls left runs all four.
                    toolCalls++;
                    // Arguments are re-read as a Dictionary<string, object>, whose values
                    // System.Text.Json yields as JsonElement; a missing input becomes an empty
                    // dictionary.
                    var args = JsonSerializer.Deserialize<Dictionary<string, object>>(use!["input"]?.ToJsonString() ?? "{}")
                        ?? new Dictionary<string, object>();
                    var call = await toolBridge.ExecuteToolAsync((string)use["name"]!, args, linked.Token).ConfigureAwait(false);
                    // A failed tool is sent back with is_error set rather than ending the run, so
                    // the model can react to it.
                    results.Add(new JsonObject
                    {
                        ["type"] = "tool_result",
                        ["tool_use_id"] = (string?)use["id"],
                        ["content"] = call.Success ? call.Response : call.Error ?? "Tool call failed",
                        ["is_error"] = !call.Success
                    });
                }
                messages.Add(new JsonObject { ["role"] = "user", ["content"] = results });
            }
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            // Only the timeout maps to TimedOut; a caller cancellation matches neither catch and
            // propagates.
            return Done("TimedOut", null, $"Claude agent timed out after {request.TimeoutMs}ms");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // HTTP errors, unparsable JSON and exceptions from the bridge all end here as Failed.
            _logger.LogError(ex, "Claude agent {AgentId} failed", request.AgentId);
            return Done("Failed", null, ex.Message);
        }

        // Done captures toolCalls, tokens and the stopwatch, so each result shows their values at
        // the moment of return.
        AgentExecutionResult Done(string status, string? synthesis, string? error) => new()
        {
            Status = status,
            Synthesis = synthesis!,
            Error = error!,
            ToolCallCount = toolCalls,
            TokensUsed = tokens,
            Duration = sw.Elapsed
        };
    }
}
