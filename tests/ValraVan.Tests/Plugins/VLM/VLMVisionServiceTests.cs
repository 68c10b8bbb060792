/*
 * Tests the vision service against a handler that records each raw request body. The service must
 * send one OpenAI-style chat completion request carrying a bearer key and one user message that
 * holds the prompt text and the image as a data URL. The reply's content, model and completion
 * token count must map into a VisionResult. HTTP failures must become VLMServiceException with a
 * transient flag, and a reply with no choices must fail.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using ValraVan.AI.Vision;
using ValraVan.Plugin.VLM;

namespace ValraVan.Tests.Plugins.VLM;

public class VLMVisionServiceTests
{
    /// <summary>Answers every request with one canned response and keeps what was sent.</summary>
    private sealed class RecordingHandler(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public List<(HttpRequestMessage Request, string Body)> Sent { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Requests without content are recorded with an empty body.
            Sent.Add((request, request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct)));
            return new HttpResponseMessage(status) { Content = new StringContent(body) };
        }
    }

    private static VLMVisionService Service(RecordingHandler handler)
    {
        var services = new ServiceCollection().AddLogging();
        services.ConfigureHttpClientDefaults(b => b.ConfigurePrimaryHttpMessageHandler(() => handler));
        services.AddHttpClient("vlm");
        // The endpoint has no trailing slash, and the expected URL still gets
        // "/v1/chat/completions" added.
        services.Configure<VLMOptions>(o => { o.Endpoint = "http://vlm.test:11434"; o.ApiKey = "sk-1"; });
        return ActivatorUtilities.CreateInstance<VLMVisionService>(services.BuildServiceProvider());
    }

    [Fact]
    public async Task Image_and_prompt_are_sent_as_one_chat_message_and_the_reply_is_mapped()
    {
        var handler = new RecordingHandler(HttpStatusCode.OK,
            """{"model":"qwen3-vl-8b-q4","choices":[{"message":{"role":"assistant","content":"A red car."}}],"usage":{"completion_tokens":4}}""");

        var result = await Service(handler).AnalyzeImageAsync([1, 2, 3], "What is shown?", new VisionOptions(MaxTokens: 64));

        var (request, body) = Assert.Single(handler.Sent);
        Assert.Equal("http://vlm.test:11434/v1/chat/completions", request.RequestUri!.ToString());
        Assert.Equal("Bearer sk-1", request.Headers.Authorization!.ToString());
        var root = JsonDocument.Parse(body).RootElement;
        // The request names the service's default model, while the result below carries the model
        // named in the reply, which differs.
        Assert.Equal("qwen3-vl-8b", root.GetProperty("model").GetString());
        Assert.Equal(64, root.GetProperty("max_tokens").GetInt32());
        // No temperature was set in the options, so the field must be left out rather than sent as
        // a default.
        Assert.False(root.TryGetProperty("temperature", out _));
        var message = Assert.Single(root.GetProperty("messages").EnumerateArray());
        Assert.Equal("user", message.GetProperty("role").GetString());
        var parts = message.GetProperty("content").EnumerateArray().ToArray();
        Assert.Equal(("text", "What is shown?"), (parts[0].GetProperty("type").GetString(), parts[0].GetProperty("text").GetString()));
        Assert.Equal("image_url", parts[1].GetProperty("type").GetString());
        // The bytes 1, 2, 3 encode to "AQID" in base64 and are labelled image/jpeg.
        Assert.Equal("data:image/jpeg;base64,AQID", parts[1].GetProperty("image_url").GetProperty("url").GetString());
        // The result takes the content of the first choice, the model named in the reply, and
        // completion_tokens from usage.
        Assert.Equal(new VisionResult("A red car.", "qwen3-vl-8b-q4", 4), result);
    }

    /// <summary>
    /// Rate limiting and server-side errors (429, 500, 504) are transient. Client errors (400, 401)
    /// are not.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.TooManyRequests, true)]
    [InlineData(HttpStatusCode.InternalServerError, true)]
    [InlineData(HttpStatusCode.GatewayTimeout, true)]
    [InlineData(HttpStatusCode.BadRequest, false)]
    [InlineData(HttpStatusCode.Unauthorized, false)]
    public async Task Http_failures_map_to_service_exceptions_marked_transient_when_worth_retrying(HttpStatusCode status, bool transient)
    {
        var ex = await Assert.ThrowsAsync<VLMServiceException>(
            () => Service(new RecordingHandler(status, "err")).AnalyzeImageAsync([1], "p"));

        Assert.Equal(transient, ex.IsTransient);
    }

    [Fact]
    public async Task Reply_without_choices_is_an_error()
    {
        // An empty choices array throws InvalidOperationException, not VLMServiceException.
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => Service(new RecordingHandler(HttpStatusCode.OK, """{"choices":[]}""")).AnalyzeImageAsync([1], "p"));
    }
}
