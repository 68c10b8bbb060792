/*
 * Transcribes audio against a Whisper-compatible HTTP server. Both TranscribeAsync overloads end
 * in PostAsync, and the URL overload first downloads the bytes with a separately named client.
 * PostAsync reads the current options to pick the URL, the multipart field name and the extra form
 * fields for the server mode. It then posts the audio and turns the JSON reply into a
 * TranscriptionResult, falling back to the raw body as the text when the reply is not JSON.
 * ResolveUploadShape keeps the part's filename and Content-Type in step with the source format.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using ValraVan.AI.Audio;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Plugin.Whisper;

public sealed class WhisperTranscriberService : IAudioTranscriber
{
    private const string HttpClientName = "whisper";
    /// <summary>
    /// This name is kept apart from the posting client, so downloads and server calls are
    /// configured under distinct names.
    /// </summary>
    private const string DownloadHttpClientName = "whisper-download";

    private readonly IHttpClientFactory _httpFactory;
    private readonly IOptionsMonitor<WhisperOptions> _optionsMonitor;
    private readonly ILogger<WhisperTranscriberService> _logger;

    private WhisperOptions Options => _optionsMonitor.CurrentValue;

    public WhisperTranscriberService(
        IHttpClientFactory httpFactory,
        IOptionsMonitor<WhisperOptions> options,
        ILogger<WhisperTranscriberService> logger)
    {
        _httpFactory = httpFactory;
        _optionsMonitor = options;
        _logger = logger;
    }

    /// <summary>
    /// This reports the configured default, not a model that a single call may override.
    /// </summary>
    public string GetModelName() => Options.DefaultModel;

    public async Task<TranscriptionResult> TranscribeAsync(byte[] audioData,
        TranscriptionOptions? options = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(audioData);
        if (audioData.Length == 0)
            throw new ArgumentException("Audio data must not be empty.", nameof(audioData));

        return await PostAsync(audioData, options, ct);
    }

    public async Task<TranscriptionResult> TranscribeAsync(string audioUrl,
        TranscriptionOptions? options = null, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(audioUrl);

        var http = _httpFactory.CreateClient(DownloadHttpClientName);
        // The timeout bounds the whole download. A timeout surfaces as a cancellation exception
        // and is not wrapped below, because only HttpRequestException is caught.
        http.Timeout = TimeSpan.FromSeconds(Options.TimeoutSeconds);

        byte[] bytes;
        try
        {
            bytes = await http.GetByteArrayAsync(audioUrl, ct);
        }
        catch (HttpRequestException ex)
        {
            // Download failures become InvalidOperationException, the same type PostAsync throws
            // for server errors.
            throw new InvalidOperationException($"Failed to download audio from {audioUrl}: {ex.Message}", ex);
        }

        return await PostAsync(bytes, options, ct);
    }

    private async Task<TranscriptionResult> PostAsync(byte[] audioData,
        TranscriptionOptions? options, CancellationToken ct)
    {
        // Trailing slashes are trimmed because the path built below always starts with '/', so the
        // two join with exactly one slash.
        var endpoint = Options.Endpoint?.TrimEnd('/');
        if (string.IsNullOrEmpty(endpoint))
            throw new InvalidOperationException("Whisper endpoint is not configured.");

        var http = _httpFactory.CreateClient(HttpClientName);
        http.Timeout = TimeSpan.FromSeconds(Options.TimeoutSeconds);

        if (!string.IsNullOrEmpty(Options.ApiKey))
            http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", Options.ApiKey);

        // Resolve the inference path:
        //   - explicit Options.InferencePath, if set;
        //   - otherwise the conventional path for the chosen server mode.
        var path = string.IsNullOrEmpty(Options.InferencePath)
            ? (Options.ServerMode == WhisperServerMode.WhisperAsr ? "/asr" : "/inference")
            : Options.InferencePath;
        // A configured path such as "v1/audio" is normalised to "/v1/audio" so that joining it to
        // the endpoint stays well-formed.
        if (!path.StartsWith('/'))
            path = "/" + path;

        var (url, fieldName) = Options.ServerMode == WhisperServerMode.WhisperAsr
            ? ($"{endpoint}{path}?output=json", "audio_file")
            : ($"{endpoint}{path}", "file");

        using var content = new MultipartFormDataContent();

        // Multipart part filename and Content-Type must match the actual
        // audio bytes, or strict whisper.cpp builds (-force-ogg, etc.)
        // reject the upload. Source-driven extension and media type keep
        // the request shape consistent with the forwarded format.
        var (audioFilename, audioMediaType) = ResolveUploadShape(options?.SourceContentType);

        var audioContent = new ByteArrayContent(audioData);
        audioContent.Headers.ContentType = new MediaTypeHeaderValue(audioMediaType);
        content.Add(audioContent, fieldName, audioFilename);

        // Only whisper.cpp is asked for verbose_json, the format the segments fallback below
        // relies on.
        if (Options.ServerMode == WhisperServerMode.WhisperCpp)
            content.Add(new StringContent("verbose_json"), "response_format");

        if (!string.IsNullOrWhiteSpace(options?.Language))
            content.Add(new StringContent(options.Language), "language");

        if (!string.IsNullOrWhiteSpace(options?.Prompt))
            content.Add(new StringContent(options.Prompt), "prompt");

        // A per-call model wins over the default. The chosen value is also reported in the result,
        // even in WhisperAsr mode, where it is never sent.
        var model = options?.Model ?? Options.DefaultModel;
        // `model` is only sent as a form field to the whisper.cpp server,
        // and only when it has a value.
        if (Options.ServerMode == WhisperServerMode.WhisperCpp
            && !string.IsNullOrWhiteSpace(model))
        {
            content.Add(new StringContent(model), "model");
        }

        using var resp = await http.PostAsync(url, content, ct);
        // The error body is logged only up to 200 characters, and the thrown message carries just
        // the status code.
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            _logger.LogError("Whisper transcribe failed at {Url}: {Status} {Body}",
                url, (int)resp.StatusCode, Truncate(body, 200));
            throw new InvalidOperationException($"Whisper request failed: {(int)resp.StatusCode}");
        }

        var json = await resp.Content.ReadAsStringAsync(ct);
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Each field is taken only when it is present with the expected JSON kind. A missing
            // or non-string text yields an empty transcript instead of an exception.
            var text = doc.RootElement.TryGetProperty("text", out var textProp) &&
                       textProp.ValueKind == JsonValueKind.String
                       ? textProp.GetString() ?? string.Empty
                       : string.Empty;
            var lang = doc.RootElement.TryGetProperty("language", out var langProp) &&
                       langProp.ValueKind == JsonValueKind.String
                       ? langProp.GetString()
                       : null;
            var duration = doc.RootElement.TryGetProperty("duration", out var durProp) &&
                           durProp.ValueKind == JsonValueKind.Number
                           ? (double?)durProp.GetDouble()
                           : null;

            // whisper.cpp's verbose_json sometimes puts duration under "segments[-1].end"; fall back.
            if (duration is null && doc.RootElement.TryGetProperty("segments", out var segsProp)
                && segsProp.ValueKind == JsonValueKind.Array
                && segsProp.GetArrayLength() > 0)
            {
                // The last segment's end serves as the duration; segments ending at 3.2 and 7.9
                // give 7.9.
                var lastSeg = segsProp[segsProp.GetArrayLength() - 1];
                if (lastSeg.TryGetProperty("end", out var endProp) && endProp.ValueKind == JsonValueKind.Number)
                    duration = endProp.GetDouble();
            }

            return new TranscriptionResult(text.Trim(), model ?? string.Empty, lang, duration);
        }
        catch (JsonException)
        {
            // A reply that is not valid JSON is returned trimmed as the transcript, with no
            // language or duration.
            return new TranscriptionResult(json.Trim(), model ?? string.Empty, null, null);
        }
    }

    /// <summary>
    /// Maps a transcode target content-type to a multipart filename and
    /// matching Content-Type header. Strict backends (whisper.cpp with
    /// -force-ogg, etc.) reject multipart parts whose extension or Content-Type
    /// disagrees with the actual bytes; this helper keeps both consistent.
    /// </summary>
    internal static (string Filename, string MediaType) ResolveUploadShape(string? sourceContentType)
    {
        if (string.IsNullOrWhiteSpace(sourceContentType))
            return ("audio.bin", "application/octet-stream");

        // Strip any "; codecs=opus" style suffix; transcode targets these
        // simple media types.
        var bare = sourceContentType.Split(';', 2)[0].Trim().ToLowerInvariant();
        // Aliases collapse to one canonical media type per format. Unknown types fall back to the
        // same generic binary shape as a missing type.
        return bare switch
        {
            "audio/ogg" or "audio/opus" => ("audio.ogg", "audio/ogg"),
            "audio/mp3" or "audio/mpeg" => ("audio.mp3", "audio/mpeg"),
            "audio/wav" or "audio/wave" or "audio/x-wav" => ("audio.wav", "audio/wav"),
            "audio/mp4" or "audio/m4a" or "audio/x-m4a" => ("audio.m4a", "audio/m4a"),
            "audio/webm" => ("audio.webm", "audio/webm"),
            "audio/flac" => ("audio.flac", "audio/flac"),
            _ => ("audio.bin", "application/octet-stream"),
        };
    }

    /// <summary>
    /// An ellipsis is added only when the text is cut, so a 250-character body logs as its first
    /// 200 characters plus "…".
    /// </summary>
    private static string Truncate(string s, int max)
        => s.Length > max ? s[..max] + "…" : s;
}
