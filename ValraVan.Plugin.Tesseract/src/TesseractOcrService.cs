/*
 * Sends an image to a tesseract-server endpoint as a multipart form and turns its JSON reply into
 * an OcrResult. The byte-array overload checks its input and posts it directly. The URL overload
 * first downloads the image with a separate named client, then posts the bytes the same way.
 * PostAsync picks the languages, builds the options JSON, sends the request and maps HTTP and
 * process failures to TesseractServiceException with an IsTransient flag. Parse then reads the
 * reply.
 */
using System.Text;
using System.Text.Json;
using ValraVan.AI.Ocr;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Plugin.Tesseract;

/// <summary>
/// OCR service backed by a <c>tesseract-server</c> endpoint. It
/// serialises its own wire shape inside its own internal builder
/// instead of using the API's DTO types.
/// </summary>
public sealed class TesseractOcrService : IOcrService
{
    private const string HttpClientName = "tesseract";
    private const string DownloadHttpClientName = "tesseract-download";

    private readonly IHttpClientFactory _httpFactory;
    private readonly IOptionsMonitor<TesseractOptions> _optionsMonitor;
    private readonly ILogger<TesseractOcrService> _logger;

    /// <summary>
    /// Each access reads CurrentValue, so configuration changes apply to later calls without
    /// rebuilding the service.
    /// </summary>
    private TesseractOptions Options => _optionsMonitor.CurrentValue;

    public TesseractOcrService(
        IHttpClientFactory httpFactory,
        IOptionsMonitor<TesseractOptions> options,
        ILogger<TesseractOcrService> logger)
    {
        _httpFactory = httpFactory ?? throw new ArgumentNullException(nameof(httpFactory));
        _optionsMonitor = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public Task<OcrResult> ExtractTextAsync(
        byte[] imageData,
        OcrOptions? options = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(imageData);
        if (imageData.Length == 0)
            throw new ArgumentException("Image data must not be empty.", nameof(imageData));

        return PostAsync(imageData, options, ct);
    }

    public async Task<OcrResult> ExtractTextAsync(
        string imageUrl,
        OcrOptions? options = null,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(imageUrl);

        var client = _httpFactory.CreateClient(DownloadHttpClientName);
        // IHttpClientFactory returns a new HttpClient instance per CreateClient call, so setting
        // Timeout here affects only this download.
        client.Timeout = TimeSpan.FromSeconds(Options.TimeoutSeconds);

        byte[] imageData;
        try
        {
            // Only HttpRequestException is wrapped; a timeout or cancellation during the download
            // propagates as thrown.
            imageData = await client.GetByteArrayAsync(imageUrl, ct);
        }
        catch (HttpRequestException ex)
        {
            throw new TesseractServiceException(
                $"Failed to download image from {imageUrl}: {ex.Message}",
                ex, isTransient: true);
        }

        return await PostAsync(imageData, options, ct);
    }

    private async Task<OcrResult> PostAsync(
        byte[] imageData,
        OcrOptions? options,
        CancellationToken ct)
    {
        var endpoint = Options.Endpoint?.TrimEnd('/');
        if (string.IsNullOrEmpty(endpoint))
            throw new InvalidOperationException("Tesseract endpoint is not configured.");

        var client = _httpFactory.CreateClient(HttpClientName);
        client.Timeout = TimeSpan.FromSeconds(Options.TimeoutSeconds);

        // Caller languages win only when the list is non-empty; otherwise the configured CSV is
        // used, e.g. "eng, deu" becomes ["eng","deu"].
        var languages = options?.Languages is { Count: > 0 } langs
            ? langs
            : ParseLanguages(Options.DefaultLanguages);
        var optionsJson = BuildOptionsJson(languages, options?.ConfigParams);

        // Multipart form: field 'file' carries image bytes, field
        // 'options' carries the OCR options as JSON.
        using var content = new MultipartFormDataContent();
        var imageContent = new ByteArrayContent(imageData);
        imageContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
        // The part is always named "image.png" with an octet-stream type, whatever the real image
        // format is.
        content.Add(imageContent, "file", "image.png");
        content.Add(new StringContent(optionsJson, Encoding.UTF8, "application/json"), "options");

        var url = $"{endpoint}/tesseract";
        HttpResponseMessage? resp = null;
        try
        {
            resp = await client.PostAsync(url, content, ct);

            if (!resp.IsSuccessStatusCode)
            {
                var errorBody = await resp.Content.ReadAsStringAsync(ct);
                _logger.LogError("Tesseract request failed at {Url}: {Status} {Body}",
                    url, (int)resp.StatusCode, Truncate(errorBody, 200));
                // Only 429, 500, 502, 503 and 504 count as transient; any other failure status,
                // such as 400 or 404, is reported as permanent.
                var transient = resp.StatusCode is
                    System.Net.HttpStatusCode.TooManyRequests
                    or System.Net.HttpStatusCode.InternalServerError
                    or System.Net.HttpStatusCode.BadGateway
                    or System.Net.HttpStatusCode.ServiceUnavailable
                    or System.Net.HttpStatusCode.GatewayTimeout;
                throw new TesseractServiceException(
                    $"Tesseract request failed ({(int)resp.StatusCode}): {Truncate(errorBody, 200)}",
                    transient);
            }

            var rawBody = await resp.Content.ReadAsStringAsync(ct);
            return Parse(rawBody, languages);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // A cancellation while the caller's token is still live is treated as the HttpClient
            // timeout and reported as transient; a cancellation the caller asked for propagates
            // unchanged.
            throw new TesseractServiceException(
                $"Tesseract request timed out after {Options.TimeoutSeconds}s",
                isTransient: true);
        }
        finally
        {
            // Disposes the response on success, failure and timeout alike; the request content is
            // disposed by its using declaration.
            resp?.Dispose();
        }
    }

    /// <summary>
    /// Expects a body shaped like {"data":{"exit":{"code":0},"stdout":"...","stderr":"..."}};
    /// malformed JSON throws from JsonDocument.Parse without being wrapped.
    /// </summary>
    private static OcrResult Parse(string raw, IReadOnlyList<string> languages)
    {
        using var doc = JsonDocument.Parse(raw);
        if (!doc.RootElement.TryGetProperty("data", out var data))
        {
            throw new TesseractServiceException(
                "Tesseract response missing 'data' envelope",
                isTransient: false);
        }

        // A missing or non-numeric exit code is read as 0, so such a reply counts as success.
        var exitCode = data.TryGetProperty("exit", out var exit)
                       && exit.TryGetProperty("code", out var codeEl)
                       && codeEl.ValueKind == JsonValueKind.Number
                           ? codeEl.GetInt32()
                           : 0;

        var stdout = data.TryGetProperty("stdout", out var so) && so.ValueKind == JsonValueKind.String
            ? so.GetString() ?? string.Empty
            : string.Empty;
        var stderr = data.TryGetProperty("stderr", out var se) && se.ValueKind == JsonValueKind.String
            ? se.GetString()
            : null;

        // For example, a reply with exit code 1 throws a non-transient error carrying up to 200
        // characters of stderr.
        if (exitCode != 0)
        {
            throw new TesseractServiceException(
                $"Tesseract exited with code {exitCode}: {Truncate(stderr ?? string.Empty, 200)}",
                isTransient: false);
        }

        // The reported languages are the ones requested, not values returned by the server; stderr
        // is passed through even on success.
        return new OcrResult(stdout.Trim(), languages, stderr);
    }

    /// <summary>
    /// Serialise the option values directly to the Tesseract wire shape.
    /// </summary>
    private static string BuildOptionsJson(
        IReadOnlyList<string> languages,
        IReadOnlyDictionary<string, string>? configParams)
    {
        // The output looks like {"languages":["eng"],"configParams":{}}; configParams is always
        // written and stays empty when null.
        using var ms = new MemoryStream();
        // The writer is disposed, which flushes it, before the stream is read below; reading
        // earlier could return incomplete JSON.
        using (var json = new Utf8JsonWriter(ms))
        {
            json.WriteStartObject();

            json.WriteStartArray("languages");
            foreach (var lang in languages) json.WriteStringValue(lang);
            json.WriteEndArray();

            json.WriteStartObject("configParams");
            if (configParams is not null)
            {
                foreach (var kv in configParams) json.WriteString(kv.Key, kv.Value);
            }
            json.WriteEndObject();

            json.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// Null or whitespace falls back to ["eng"]; empty entries are dropped and the rest trimmed, so
    /// "eng,,deu " becomes ["eng","deu"].
    /// </summary>
    private static string[] ParseLanguages(string csv) =>
        string.IsNullOrWhiteSpace(csv)
            ? new[] { "eng" }
            : csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// The result is at most max + 1 characters, the extra one being the ellipsis.
    /// </summary>
    private static string Truncate(string s, int max) =>
        s.Length <= max ? s : s[..max] + "…";
}
