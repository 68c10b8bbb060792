/*
 * Sends one image and a text prompt to an OpenAI-style /v1/chat/completions endpoint and returns
 * the first choice's text. Both AnalyzeImageAsync overloads end in SendChatRequestAsync with a
 * base64 string. The byte overload encodes directly, while the URL overload first downloads
 * through a separate named client. Each request builds a fresh client from the current options, so
 * endpoint, key and timeout changes take effect on the next call. Non-success statuses go through
 * EnsureSuccessAsync and become VLMServiceException with a transient flag. HttpClient timeouts
 * arrive as OperationCanceledException while the caller's token is still live, and are translated
 * the same way.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using ValraVan.AI.Vision;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Plugin.VLM;

public sealed class VLMVisionService : IVisionModel
{
    public VLMVisionService(
        IHttpClientFactory httpClientFactory,
        IOptionsMonitor<VLMOptions> options,
        ILogger<VLMVisionService> logger)
    {
        _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        _optionsMonitor = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<VisionResult> AnalyzeImageAsync(
        byte[] imageData, string prompt, VisionOptions? options = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(imageData);
        ArgumentException.ThrowIfNullOrWhiteSpace(prompt);
        // ThrowIfNull does not catch a zero-length array, which would otherwise send a data URI
        // with no payload.
        if (imageData.Length == 0)
            throw new ArgumentException("Image data must not be empty.", nameof(imageData));

        // Base64 grows the payload by a third. For example, 3,000,000 bytes become 4,000,000
        // characters, all held in memory and embedded in the JSON body.
        var base64 = Convert.ToBase64String(imageData);
        return await SendChatRequestAsync(base64, prompt, options, ct);
    }

    public async Task<VisionResult> AnalyzeImageAsync(
        string imageUrl, string prompt, VisionOptions? options = null, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(imageUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(prompt);

        // This client has no BaseAddress, so imageUrl must be absolute, and no bearer key is
        // attached to the download.
        var downloadClient = CreateImageDownloadClient();
        byte[] bytes;
        try
        {
            bytes = await downloadClient.GetByteArrayAsync(imageUrl, ct);
        }
        catch (HttpRequestException ex)
        {
            // GetByteArrayAsync throws HttpRequestException on network errors and on non-success
            // statuses. Every such download failure, a 404 included, is marked transient.
            throw new VLMServiceException($"Failed to download image from {imageUrl}: {ex.Message}", ex, isTransient: true);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // When HttpClient.Timeout expires, the caller's token is not cancelled. That case
            // becomes a transient timeout, while real caller cancellation propagates unchanged.
            throw new VLMServiceException($"Image download from {imageUrl} timed out after {Options.TimeoutSeconds}s", isTransient: true);
        }

        var base64 = Convert.ToBase64String(bytes);
        return await SendChatRequestAsync(base64, prompt, options, ct);
    }

    /// <summary>
    /// Reports the configured default, not a per-call VisionOptions.Model override.
    /// </summary>
    public string GetModelName() => Options.DefaultModel;

    // --- Private helpers ---

    private async Task<VisionResult> SendChatRequestAsync(
        string base64Image, string prompt, VisionOptions? options, CancellationToken ct)
    {
        var client = CreateClient();
        // Null options or a null Model fall back to the configured default.
        var model = options?.Model ?? Options.DefaultModel;

        // Temperature and MaxTokens stay null when options are absent. s_jsonOptions drops null
        // properties, so those keys are left out of the request body.
        var request = new OpenAIChatRequest
        {
            Model = model,
            Messages =
            [
                new OpenAIChatMessage
                {
                    // A single user message carries the text part first, then the image as a data
                    // URI always labelled image/jpeg, whatever format the bytes hold.
                    Role = "user",
                    Content =
                    [
                        new OpenAIContentPart { Type = "text", Text = prompt },
                        new OpenAIContentPart { Type = "image_url", ImageUrl = new OpenAIImageUrl { Url = $"data:image/jpeg;base64,{base64Image}" } }
                    ]
                }
            ],
            Stream = false,
            Temperature = options?.Temperature,
            MaxTokens = options?.MaxTokens,
        };

        // Declared outside the try so the finally block can dispose the response even when
        // EnsureSuccessAsync or parsing throws.
        HttpResponseMessage? response = null;
        try
        {
            response = await client.PostAsJsonAsync("/v1/chat/completions", request, s_jsonOptions, ct);
            await EnsureSuccessAsync(response, ct);

            var chatResponse = await response.Content.ReadFromJsonAsync<OpenAIChatResponse>(s_jsonOptions, ct);

            // The lifted comparison is false when Choices is null, so choice is null for a
            // missing, null or empty list.
            var choice = chatResponse?.Choices?.Count > 0 ? chatResponse.Choices[0] : null;
            if (choice?.Message is null)
                throw new InvalidOperationException("VLM returned empty chat response");

            // Stays null when the server omits usage data.
            var tokens = chatResponse?.Usage?.CompletionTokens;
            _logger.LogInformation("VLM analysis complete — model: {Model}, tokens: {Tokens}", chatResponse?.Model, tokens);

            // Null content becomes an empty string. The model name echoed by the server is
            // preferred over the one requested.
            return new VisionResult(choice.Message.Content ?? string.Empty, chatResponse?.Model ?? model, tokens);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Same timeout translation as the download path: cancellation is rethrown untouched
            // only when the caller asked for it.
            throw new VLMServiceException($"VLM request timed out after {Options.TimeoutSeconds}s", isTransient: true);
        }
        finally
        {
            response?.Dispose();
        }
    }

    private HttpClient CreateClient()
    {
        // The factory returns a new HttpClient each time, so BaseAddress, Timeout and headers can
        // still be set here. The empty default Endpoint makes new Uri throw before any request is
        // sent.
        var client = _httpClientFactory.CreateClient("vlm");
        client.BaseAddress = new Uri(Options.Endpoint);
        // Timeout covers the whole request. The default of 120 caps each call at two minutes.
        client.Timeout = TimeSpan.FromSeconds(Options.TimeoutSeconds);
        if (!string.IsNullOrEmpty(Options.ApiKey))
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Options.ApiKey);
        return client;
    }

    private HttpClient CreateImageDownloadClient()
    {
        // A separate named client with no base address or auth header, so the bearer key never
        // goes to image hosts.
        var client = _httpClientFactory.CreateClient("vlm-image-download");
        client.Timeout = TimeSpan.FromSeconds(Options.TimeoutSeconds);
        return client;
    }

    /// <summary>
    /// Reads the error body for the log and the exception message. A 429, 500, 502, 503 or 504 is
    /// transient. A 400, 422 or any other non-success status, such as 401 or 404, is not.
    /// </summary>
    private async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
            return;

        var body = await response.Content.ReadAsStringAsync(ct);
        var statusCode = (int)response.StatusCode;
        _logger.LogError("VLM request failed — HTTP {StatusCode}: {Body}", statusCode, body);

        throw response.StatusCode switch
        {
            HttpStatusCode.TooManyRequests =>
                new VLMServiceException($"VLM rate limited (429): {body}", isTransient: true),
            HttpStatusCode.BadGateway or
            HttpStatusCode.ServiceUnavailable or
            HttpStatusCode.GatewayTimeout =>
                new VLMServiceException($"VLM server unavailable ({statusCode}): {body}", isTransient: true),
            HttpStatusCode.InternalServerError =>
                new VLMServiceException($"VLM server error (500): {body}", isTransient: true),
            HttpStatusCode.UnprocessableEntity =>
                new VLMServiceException($"VLM validation error (422): {body}", isTransient: false),
            HttpStatusCode.BadRequest =>
                new VLMServiceException($"VLM bad request (400): {body}", isTransient: false),
            _ =>
                new VLMServiceException($"VLM request failed ({statusCode}): {body}", isTransient: false)
        };
    }

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOptionsMonitor<VLMOptions> _optionsMonitor;
    private readonly ILogger<VLMVisionService> _logger;

    /// <summary>
    /// Shared by request serialization and response parsing. WhenWritingNull only affects writing,
    /// where it drops unset optional fields.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions s_jsonOptions = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Each access reads CurrentValue, so values are picked up per use rather than fixed at
    /// construction.
    /// </summary>
    private VLMOptions Options => _optionsMonitor.CurrentValue;
}

// --- OpenAI API DTOs ---

internal sealed class OpenAIChatRequest
{
    [JsonPropertyName("model")] public required string Model { get; init; }
    [JsonPropertyName("messages")] public required List<OpenAIChatMessage> Messages { get; init; }
    /// <summary>
    /// A non-nullable bool is never dropped by WhenWritingNull, so false is always sent and the
    /// reply is a single JSON body rather than a stream.
    /// </summary>
    [JsonPropertyName("stream")] public bool Stream { get; init; }
    /// <summary>
    /// Nullable so that an unset value is omitted and not sent as zero.
    /// </summary>
    [JsonPropertyName("temperature")] public float? Temperature { get; init; }
    [JsonPropertyName("max_tokens")] public int? MaxTokens { get; init; }
}

internal sealed class OpenAIImageUrl
{
    /// <summary>
    /// Holds the base64 data URI built in SendChatRequestAsync, not a web address.
    /// </summary>
    [JsonPropertyName("url")] public required string Url { get; init; }
}

internal sealed class OpenAIUsage
{
    /// <summary>
    /// All usage counts are nullable because the body may lack them, and only CompletionTokens is
    /// read in this service.
    /// </summary>
    [JsonPropertyName("prompt_tokens")] public int? PromptTokens { get; set; }
    [JsonPropertyName("completion_tokens")] public int? CompletionTokens { get; set; }
    [JsonPropertyName("total_tokens")] public int? TotalTokens { get; set; }
}
