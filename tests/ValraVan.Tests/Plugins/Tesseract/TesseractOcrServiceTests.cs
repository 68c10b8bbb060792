/*
 * Tests the OCR service against a RecordingHandler that sits under every client made by the HTTP
 * client factory. The handler splits each multipart request into named parts. The tests check the
 * upload URL, the file part, and the options JSON, whose languages default to the configured list
 * when no options are passed. They also check how stdout and stderr map to the result, and which
 * failures count as transient.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using ValraVan.AI.Ocr;
using ValraVan.Plugin.Tesseract;

namespace ValraVan.Tests.Plugins.Tesseract;

public class TesseractOcrServiceTests
{
    /// <summary>Answers every request with one canned response and keeps the multipart parts sent.</summary>
    private sealed class RecordingHandler(HttpStatusCode status, string body) : HttpMessageHandler
    {
        /// <summary>
        /// Each request with its form parts, keyed by field name, as (file name, text content).
        /// </summary>
        public List<(HttpRequestMessage Request, Dictionary<string, (string? File, string Text)> Parts)> Sent { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var parts = new Dictionary<string, (string?, string)>();
            // A request that is not multipart yields no parts. Names and file names have their
            // quotes trimmed because the Content-Disposition values can be quoted.
            foreach (var part in request.Content as MultipartFormDataContent ?? [])
                parts[part.Headers.ContentDisposition!.Name!.Trim('"')] =
                    (part.Headers.ContentDisposition.FileName?.Trim('"'), await part.ReadAsStringAsync(ct));
            Sent.Add((request, parts));
            return new HttpResponseMessage(status) { Content = new StringContent(body) };
        }
    }

    private static TesseractOcrService Service(RecordingHandler handler)
    {
        var services = new ServiceCollection().AddLogging();
        // The handler becomes the primary handler of every factory-made client, so the named
        // client registered next sends to the recorder too.
        services.ConfigureHttpClientDefaults(b => b.ConfigurePrimaryHttpMessageHandler(() => handler));
        services.AddHttpClient("tesseract");
        // The default languages are one comma-separated string with a space after the comma. The
        // expected list, "deu" and "eng", shows it is split and trimmed.
        services.Configure<TesseractOptions>(o => { o.Endpoint = "http://ocr.test:8884/"; o.DefaultLanguages = "deu, eng"; });
        // Builds the service with its constructor dependencies taken from the provider, as the
        // host would.
        return ActivatorUtilities.CreateInstance<TesseractOcrService>(services.BuildServiceProvider());
    }

    [Theory]
    [InlineData(false, new[] { "deu", "eng" })]
    [InlineData(true, new[] { "fra" })]
    public async Task Image_is_posted_with_its_options_and_stdout_becomes_the_text(bool explicitLanguages, string[] expected)
    {
        var handler = new RecordingHandler(HttpStatusCode.OK,
            """{"data":{"exit":{"code":0},"stdout":"  Hello page \n","stderr":"Estimating resolution"}}""");
        // The explicit case passes one language and one config parameter. The other case passes no
        // options at all, so the configured defaults apply.
        var options = explicitLanguages
            ? new OcrOptions(["fra"], new Dictionary<string, string> { ["psm"] = "6" })
            : null;

        var result = await Service(handler).ExtractTextAsync([1, 2, 3], options);

        var (request, parts) = Assert.Single(handler.Sent);
        // The request URL is the configured endpoint plus "tesseract".
        Assert.Equal("http://ocr.test:8884/tesseract", request.RequestUri!.ToString());
        Assert.Equal("image.png", parts["file"].File);
        using var json = JsonDocument.Parse(parts["options"].Text);
        Assert.Equal(expected, json.RootElement.GetProperty("languages").EnumerateArray().Select(e => e.GetString()));
        // One config parameter, psm, when options are given, and an empty object when they are
        // not.
        Assert.Equal(explicitLanguages ? 1 : 0, json.RootElement.GetProperty("configParams").EnumerateObject().Count());
        // stdout "  Hello page \n" is trimmed to "Hello page", and stderr becomes the diagnostics.
        Assert.Equal(("Hello page", "Estimating resolution"), (result.Text, result.Diagnostics));
        Assert.Equal(expected, result.Languages);
    }

    /// <summary>
    /// 503 and 429 are transient. A 400, a nonzero exit code inside a 200 reply, and a 200 reply
    /// without the data envelope are not.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.ServiceUnavailable, "busy", true)]
    [InlineData(HttpStatusCode.TooManyRequests, "slow down", true)]
    [InlineData(HttpStatusCode.BadRequest, "bad image", false)]
    [InlineData(HttpStatusCode.OK, """{"data":{"exit":{"code":1},"stderr":"cannot read"}}""", false)]
    [InlineData(HttpStatusCode.OK, """{"result":"no envelope"}""", false)]
    public async Task Failures_raise_a_service_exception_marked_transient_only_when_worth_retrying(
        HttpStatusCode status, string body, bool transient)
    {
        var ex = await Assert.ThrowsAsync<TesseractServiceException>(
            () => Service(new RecordingHandler(status, body)).ExtractTextAsync([1]));

        Assert.Equal(transient, ex.IsTransient);
    }
}
