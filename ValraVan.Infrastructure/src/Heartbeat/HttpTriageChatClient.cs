/*
 * Sends a triage chat to an OpenAI-style chat-completions endpoint over HTTP and turns the reply
 * into a typed result. ChatStructuredAsync copies the request's messages and settings into the
 * wire DTOs below and posts them with s_json. It then reads the first choice's message content and
 * deserializes that text as T. A non-success status or blank content is logged and gives null.
 */
using System.Net.Http.Json;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValraVan.Application.Heartbeat;
using ValraVan.AI.Embeddings;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Infrastructure.Heartbeat;

public sealed class HttpTriageChatClient : ITriageChatClient
{
    private const string HttpClientName = "heartbeat-triage-chat";
    private readonly IHttpClientFactory _httpFactory;
    private readonly HeartbeatTriageOptions _options;
    private readonly ILogger<HttpTriageChatClient> _logger;

    public HttpTriageChatClient(
        IHttpClientFactory httpFactory,
        IOptions<HeartbeatTriageOptions> options,
        ILogger<HttpTriageChatClient> logger)
    {
        _httpFactory = httpFactory;
        _options = options.Value;
        _logger = logger;
    }

    public string ModelName => _options.ChatModel;

    public async Task<T?> ChatStructuredAsync<T>(ChatRequest request, CancellationToken ct = default)
        where T : class
    {
        // Temperature, MaxTokens and ResponseFormat stay null unless set, and s_json then leaves
        // them out of the body. JsonMode asks for a json_object reply.
        var body = new OpenAIChatRequest
        {
            Model = _options.ChatModel,
            Messages = request.Messages.ConvertAll(m => new OpenAIMessage { Role = m.Role, Content = m.Content }),
            Temperature = request.Temperature,
            MaxTokens = request.MaxTokens,
            ResponseFormat = request.JsonMode ? new OpenAIResponseFormat { Type = "json_object" } : null,
        };

        var url = $"{_options.Endpoint?.TrimEnd('/')}/v1/chat/completions";
        var client = _httpFactory.CreateClient(HttpClientName);
        var httpResponse = await client.PostAsJsonAsync(url, body, s_json, ct).ConfigureAwait(false);

        // On a failed status the body is not read; only the status code and URL are logged.
        if (!httpResponse.IsSuccessStatusCode)
        {
            _logger.LogWarning("Triage chat http failure {Status} from {Url}", (int)httpResponse.StatusCode, url);
            return null;
        }

        await using var stream = await httpResponse.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
        // Only the first choice is used. A missing property or empty choices array throws out of
        // the method rather than returning null.
        var content = doc.RootElement
            .GetProperty("choices")[0]
            .GetProperty("message")
            .GetProperty("content")
            .GetString();

        if (string.IsNullOrWhiteSpace(content))
        {
            _logger.LogWarning("Triage chat returned empty content");
            return null;
        }

        // The content string itself must be the JSON for T; names match case-insensitively.
        return JsonSerializer.Deserialize<T>(content, s_json);
    }

    /// <summary>
    /// Shared for writing the request and reading the reply.
    /// </summary>
    private static readonly JsonSerializerOptions s_json = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private sealed class OpenAIChatRequest
    {
        [JsonPropertyName("model")] public string Model { get; init; } = "";
        [JsonPropertyName("messages")] public List<OpenAIMessage> Messages { get; init; } = new();
        [JsonPropertyName("temperature")] public float? Temperature { get; init; }
        [JsonPropertyName("max_tokens")] public int? MaxTokens { get; init; }
        [JsonPropertyName("response_format")] public OpenAIResponseFormat? ResponseFormat { get; init; }
    }

    private sealed class OpenAIMessage
    {
        [JsonPropertyName("role")] public string Role { get; init; } = "";
        [JsonPropertyName("content")] public string Content { get; init; } = "";
    }

    private sealed class OpenAIResponseFormat
    {
        [JsonPropertyName("type")] public string Type { get; init; } = "";
    }
}
