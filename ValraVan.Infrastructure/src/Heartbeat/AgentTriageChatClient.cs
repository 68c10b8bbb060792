using System.Text;
using System.Text.Json;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Heartbeat;
using ValraVan.AI.Embeddings;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Infrastructure.Heartbeat;

/// <summary>
/// <see cref="ITriageChatClient"/> that runs the classification through an
/// <see cref="IAgentProvider"/> instead of a hand-rolled OpenAI-protocol HTTP call.
///
/// <para>The provider is chosen by <c>HeartbeatTriageOptions.AgentProviderId</c>
/// among the registered <see cref="IAgentProvider"/> implementations.</para>
///
/// <para><b>Why a no-tools bridge.</b> Triage is classification-shaped: one
/// prompt, one structured JSON reply. It must not be able to call tools — no
/// tools are offered, a requested tool call fails, and it gets zero tool-call
/// budget.</para>
///
/// <para><b>Failure propagation.</b> An incomplete run, a reply without a JSON
/// object or malformed JSON, and any other failure are logged as warnings and
/// yield a null result; only cancellation propagates.</para>
/// </summary>
public sealed class AgentTriageChatClient : ITriageChatClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HeartbeatTriageOptions _options;
    private readonly IAgentProvider _provider;
    private readonly ILogger<AgentTriageChatClient> _logger;

    public AgentTriageChatClient(
        IEnumerable<IAgentProvider> providers,
        IOptions<HeartbeatTriageOptions> options,
        ILogger<AgentTriageChatClient> logger)
    {
        _options = options.Value;
        _logger = logger;

        var chosen = providers.FirstOrDefault(p =>
            string.Equals(p.ProviderId, _options.AgentProviderId, StringComparison.OrdinalIgnoreCase));

        // Naming a provider id the container does not register is a deployment
        // error, so it fails at construction rather than per batch.
        if (chosen is null)
        {
            var available = string.Join(", ", providers.Select(p => p.ProviderId));
            throw new InvalidOperationException(
                $"Heartbeat triage is configured for agent provider " +
                $"'{_options.AgentProviderId}', which is not registered. Available: {available}.");
        }

        _provider = chosen;
    }

    /// <summary>
    /// The provider and its model tier, for the audit trail.
    /// </summary>
    public string ModelName => $"{_provider.ProviderId}:{_options.AgentModelTier}";

    /// <summary>
    /// System-role messages, matched case-insensitively, are joined line by line into the system
    /// prompt. Every other role is folded into a single instruction, so turn order between roles is
    /// lost. Returns null on any failure except cancellation.
    /// </summary>
    public async Task<T?> ChatStructuredAsync<T>(ChatRequest request, CancellationToken ct = default) where T : class
    {
        var systemPrompt = new StringBuilder();
        var prompt = new StringBuilder();
        foreach (var m in request.Messages)
            (string.Equals(m.Role, "system", StringComparison.OrdinalIgnoreCase) ? systemPrompt : prompt)
                .AppendLine(m.Content);

        // With no system messages the system prompt stays null, which leaves the choice to the
        // provider.
        var agentRequest = new AgentExecutionRequest
        {
            FocusKey = "heartbeat:triage",
            AgentId = "heartbeat-triage",
            Instruction = prompt.ToString(),
            SystemPrompt = systemPrompt.Length > 0 ? systemPrompt.ToString() : null,
            ModelTier = _options.AgentModelTier,
            // Triage is read-and-classify: it may not act. Zero, not the provider
            // default, so the limit is explicit rather than inherited.
            MaxToolCalls = 0,
            TimeoutMs = _options.AgentTimeoutSeconds * 1000,
        };

        try
        {
            var result = await _provider.ExecuteAsync(agentRequest, NoTools.Instance, ct).ConfigureAwait(false);

            // Any status other than "Completed", in any letter case, counts as a failed run,
            // including partial output.
            if (!string.Equals(result.Status, "Completed", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("Triage through {Provider} did not complete ({Status}): {Error}",
                    _provider.ProviderId, result.Status, result.Error);
                return null;
            }

            // The extractor pulls the JSON object out of the synthesis, so surrounding prose or
            // fences do not stop deserialisation.
            var json = TriageJsonExtractor.Extract(result.Synthesis);
            if (json is null)
            {
                // The model answered in prose, or wrapped it in something the
                // extractor could not see through.
                _logger.LogWarning("Triage reply from {Provider} contained no JSON object; caller will fall back",
                    _provider.ProviderId);
                return null;
            }

            // This uses web defaults, so property names are camelCase-insensitive. A JSON null
            // literal also deserialises to null.
            return JsonSerializer.Deserialize<T>(json, Json);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Triage returned malformed JSON; caller will fall back");
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Triage call through {Provider} failed", _provider.ProviderId);
            return null;
        }
    }

    /// <summary>
    /// Triage classifies; it must not act. This bridge offers no tools and answers
    /// any tool call with a failed result. Combined with <c>MaxToolCalls = 0</c>.
    /// </summary>
    private sealed class NoTools : IAgentToolBridge
    {
        /// <summary>
        /// The class has no state, so one shared instance serves every call.
        /// </summary>
        public static readonly NoTools Instance = new();

        public Task<AgentToolCallResult> ExecuteToolAsync(
            string toolName, Dictionary<string, object?> parameters, CancellationToken cancellationToken = default) =>
            Task.FromResult(new AgentToolCallResult
            {
                Success = false,
                Response = "Triage classifies events; it cannot call tools."
            });

        public IReadOnlyList<AgentToolDefinition> GetAvailableTools() => Array.Empty<AgentToolDefinition>();
    }
}
