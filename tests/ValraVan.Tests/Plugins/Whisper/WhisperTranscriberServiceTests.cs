/*
 * Tests the speech-to-text service against a handler that records every multipart part with its
 * file name and media type. The server mode and an optional path override decide the URL, the name
 * of the audio field, and whether extra form fields go along. The source content type decides the
 * upload's file name and media type. The tests also check how the reply's text and duration are
 * mapped, including fallbacks, and that a server error fails the call.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using ValraVan.AI.Audio;
using ValraVan.Plugin.Whisper;

namespace ValraVan.Tests.Plugins.Whisper;

public class WhisperTranscriberServiceTests
{
    /// <summary>Answers every request with one canned response and keeps the multipart parts sent.</summary>
    private sealed class RecordingHandler(HttpStatusCode status, string body) : HttpMessageHandler
    {
        /// <summary>
        /// Each request with its parts, keyed by field name, as (file name, media type, text
        /// content).
        /// </summary>
        public List<(HttpRequestMessage Request, Dictionary<string, (string? File, string? Type, string Text)> Parts)> Sent { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var parts = new Dictionary<string, (string?, string?, string)>();
            foreach (var part in request.Content as MultipartFormDataContent ?? [])
                parts[part.Headers.ContentDisposition!.Name!.Trim('"')] = (part.Headers.ContentDisposition.FileName?.Trim('"'),
                    part.Headers.ContentType?.MediaType, await part.ReadAsStringAsync(ct));
            Sent.Add((request, parts));
            return new HttpResponseMessage(status) { Content = new StringContent(body) };
        }
    }

    private static WhisperTranscriberService Service(RecordingHandler handler, Action<WhisperOptions> configure)
    {
        var services = new ServiceCollection().AddLogging();
        services.ConfigureHttpClientDefaults(b => b.ConfigurePrimaryHttpMessageHandler(() => handler));
        services.AddHttpClient("whisper");
        // Endpoint and key are fixed here, and each test adjusts the rest through configure, which
        // runs last.
        services.Configure<WhisperOptions>(o => { o.Endpoint = "http://asr.test:9000/"; o.ApiKey = "k"; configure(o); });
        return ActivatorUtilities.CreateInstance<WhisperTranscriberService>(services.BuildServiceProvider());
    }

    /// <summary>
    /// WhisperCpp with no path posts to "inference" in the "file" field and adds response_format
    /// and model. WhisperAsr posts to "asr?output=json" in "audio_file" with no extras. A set
    /// InferencePath replaces the default path.
    /// </summary>
    [Theory]
    [InlineData(WhisperServerMode.WhisperCpp, "", "http://asr.test:9000/inference", "file", true)]
    [InlineData(WhisperServerMode.WhisperAsr, "", "http://asr.test:9000/asr?output=json", "audio_file", false)]
    [InlineData(WhisperServerMode.WhisperCpp, "v1/audio", "http://asr.test:9000/v1/audio", "file", true)]
    public async Task Each_server_mode_gets_its_own_path_and_form_fields(
        WhisperServerMode mode, string path, string url, string field, bool cppFields)
    {
        var handler = new RecordingHandler(HttpStatusCode.OK, """{"text":" hallo ","language":"de","duration":2.5}""");
        var service = Service(handler, o => { o.ServerMode = mode; o.InferencePath = path; });

        // The source type carries a codecs parameter. It is dropped, so the upload goes out as
        // "audio.ogg" with the media type "audio/ogg".
        var result = await service.TranscribeAsync([1, 2], new TranscriptionOptions(Language: "de", SourceContentType: "audio/ogg; codecs=opus"));

        var (request, parts) = Assert.Single(handler.Sent);
        Assert.Equal(url, request.RequestUri!.ToString());
        Assert.Equal("Bearer k", request.Headers.Authorization!.ToString());
        Assert.Equal(("audio.ogg", "audio/ogg"), (parts[field].File, parts[field].Type));
        Assert.Equal("de", parts["language"].Text);
        Assert.Equal(cppFields, parts.ContainsKey("response_format") && parts.ContainsKey("model"));
        // The reply's text " hallo " is trimmed. The model "whisper-1" is not in the reply, and
        // the duration 2.5 is taken from the reply's duration field.
        Assert.Equal(new TranscriptionResult("hallo", "whisper-1", "de", 2.5), result);
    }

    /// <summary>
    /// No type gives "audio.bin" as application/octet-stream. "audio/x-wav" becomes "audio/wav",
    /// and "audio/MPEG" is matched without regard to case. The video type "video/mp4" falls back to
    /// the binary name and type.
    /// </summary>
    [Theory]
    [InlineData(null, "audio.bin", "application/octet-stream")]
    [InlineData("audio/x-wav", "audio.wav", "audio/wav")]
    [InlineData("audio/MPEG", "audio.mp3", "audio/mpeg")]
    [InlineData("video/mp4", "audio.bin", "application/octet-stream")]
    public async Task Upload_name_and_type_follow_the_source_content_type(string? source, string file, string type)
    {
        var handler = new RecordingHandler(HttpStatusCode.OK, """{"text":"x"}""");

        await Service(handler, _ => { }).TranscribeAsync([1], new TranscriptionOptions(SourceContentType: source));

        // With the options left at their defaults the audio goes in the "file" field.
        Assert.Equal((file, type), (handler.Sent[0].Parts["file"].File, handler.Sent[0].Parts["file"].Type));
    }

    /// <summary>
    /// Without a duration field, the duration is the end of the last segment, 7.25. A body that is
    /// not JSON becomes the text, trimmed, with no duration.
    /// </summary>
    [Theory]
    [InlineData("""{"text":"a","segments":[{"end":1.0},{"end":7.25}]}""", "a", 7.25)]
    [InlineData("plain transcript\n", "plain transcript", null)]
    public async Task Response_text_and_duration_are_mapped_with_fallbacks(string body, string text, double? duration)
    {
        var result = await Service(new RecordingHandler(HttpStatusCode.OK, body), _ => { }).TranscribeAsync([1]);

        Assert.Equal((text, duration), (result.Text, result.DurationSeconds));
    }

    [Fact]
    public async Task Server_error_fails_the_transcription()
    {
        var service = Service(new RecordingHandler(HttpStatusCode.InternalServerError, "boom"), _ => { });

        // An HTTP 500 reply raises InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.TranscribeAsync([1]));
    }
}
