/*
 * Tests the TEI embedding and reranker services as wired by their registration extensions from
 * in-memory configuration. Every HTTP client's primary handler is replaced by one
 * RecordingHandler, which gives a canned response and records what was sent. The tests check
 * request URLs and JSON bodies, the fallback order of the embed endpoint settings, and how
 * responses map to vectors and ranked items. They also check that server errors and short answers
 * are raised as exceptions.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ValraVan.AI.Reranking;
using ValraVan.Plugin.TEI;
using ValraVan.Plugin.TEI.Extensions;

namespace ValraVan.Tests.Plugins.TEI;

public class TEIServiceTests
{
    /// <summary>Answers every request with one canned response and keeps what was sent.</summary>
    private sealed class RecordingHandler(HttpStatusCode status, string body) : HttpMessageHandler
    {
        /// <summary>
        /// Records each request with its body read as text, or an empty string when there is no
        /// content.
        /// </summary>
        public List<(HttpRequestMessage Request, string Body)> Sent { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Sent.Add((request, request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct)));
            return new HttpResponseMessage(status) { Content = new StringContent(body) };
        }
    }

    /// <summary>
    /// The infrastructure is registered before the reranker, which reads the "Plugins:TEI" section.
    /// </summary>
    private static ServiceProvider Build(RecordingHandler handler, Dictionary<string, string?> settings)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
        var services = new ServiceCollection();
        // This applies to every factory-made client and returns the same handler instance each
        // time, so all services' requests land in one Sent list.
        services.ConfigureHttpClientDefaults(b => b.ConfigurePrimaryHttpMessageHandler(() => handler));
        services.AddTEIDriverInfrastructure(configuration);
        services.AddTEIReranker(configuration, "Plugins:TEI");
        return services.BuildServiceProvider();
    }

    [Fact]
    public async Task Embeddings_post_the_texts_to_embed_and_return_the_vectors()
    {
        var handler = new RecordingHandler(HttpStatusCode.OK, "[[0.6,0.8],[1,0]]");
        using var sp = Build(handler, new()
        {
            ["Plugins:TEI:Endpoint"] = "http://tei.test:8080",
            ["Plugins:TEI:Model"] = "bge-small",
            ["Plugins:TEI:Dimension"] = "2",
        });
        // ActivatorUtilities builds the service from container dependencies without it being
        // registered.
        var service = ActivatorUtilities.CreateInstance<TEIEmbeddingService>(sp);

        var vectors = await service.GenerateEmbeddingsAsync(["a", "b"]);

        var (request, body) = Assert.Single(handler.Sent);
        Assert.Equal(HttpMethod.Post, request.Method);
        // "/embed" is appended to the configured endpoint.
        Assert.Equal("http://tei.test:8080/embed", request.RequestUri!.ToString());
        using var json = JsonDocument.Parse(body);
        Assert.Equal(["a", "b"], json.RootElement.GetProperty("inputs").EnumerateArray().Select(e => e.GetString()));
        // The request asks the server for normalized vectors.
        Assert.True(json.RootElement.GetProperty("normalize").GetBoolean());
        // Vectors come back in response order. The dimension and model name come from
        // configuration, not from the response.
        Assert.Equal([[0.6f, 0.8f], [1f, 0f]], vectors);
        Assert.Equal((2, "bge-small"), (service.GetEmbeddingDimension(), service.GetModelName()));
    }

    /// <summary>
    /// A valid absolute Endpoint wins, and a trailing slash does not produce "//embed". Otherwise
    /// EmbedEndpoint is used. When both are unusable, as with null and a blank string, the
    /// UnconfiguredEndpoint constant is used.
    /// </summary>
    [Theory]
    [InlineData("http://a.test/", "http://b.test/", "http://a.test/embed")]
    [InlineData("not a uri", "http://b.test/", "http://b.test/embed")]
    [InlineData(null, " ", TEIBuilderExtensions.UnconfiguredEndpoint + "/embed")]
    public async Task Embed_endpoint_falls_back_from_Endpoint_to_EmbedEndpoint(string? endpoint, string? embed, string expected)
    {
        var handler = new RecordingHandler(HttpStatusCode.OK, "[[1]]");
        // A null value sets the key with no value.
        using var sp = Build(handler, new() { ["Plugins:TEI:Endpoint"] = endpoint, ["Plugins:TEI:EmbedEndpoint"] = embed });

        await ActivatorUtilities.CreateInstance<TEIEmbeddingService>(sp).GenerateEmbeddingAsync("x");

        Assert.Equal(expected, handler.Sent[0].Request.RequestUri!.ToString());
    }

    [Fact]
    public async Task Rerank_posts_query_and_texts_and_maps_hits_best_first()
    {
        var handler = new RecordingHandler(HttpStatusCode.OK,
            """[{"index":0,"score":0.2},{"index":1,"score":0.9},{"index":2,"score":0.5}]""");
        using var sp = Build(handler, new() { ["Plugins:TEI:RerankEndpoint"] = "http://rr.test:8081/" });

        var ranked = await sp.GetRequiredService<IRerankerService>().RerankAsync("q", ["x", "y", "z"], topN: 2);

        var (request, body) = Assert.Single(handler.Sent);
        // The trailing slash on the rerank endpoint is dropped before "/rerank" is appended.
        Assert.Equal("http://rr.test:8081/rerank", request.RequestUri!.ToString());
        using var json = JsonDocument.Parse(body);
        Assert.Equal("q", json.RootElement.GetProperty("query").GetString());
        Assert.Equal(["x", "y", "z"], json.RootElement.GetProperty("texts").EnumerateArray().Select(e => e.GetString()));
        Assert.Equal([new RerankedItem(1, 0.9f, "y"), new RerankedItem(2, 0.5f, "z")], ranked);
    }

    [Fact]
    public async Task Server_errors_and_shortAnsweranswers_are_raised()
    {
        // The server answers 422 with an error body.
        var failing = new RecordingHandler(HttpStatusCode.UnprocessableEntity, """{"error":"too long"}""");
        using var sp = Build(failing, new() { ["Plugins:TEI:RerankEndpoint"] = "http://rr.test" });
        var error = await Assert.ThrowsAsync<HttpRequestException>(
            () => sp.GetRequiredService<IRerankerService>().RerankAsync("q", ["x", "y"]));
        // The exception carries the status code, and its message includes the server's error text.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, error.StatusCode);
        Assert.Contains("too long", error.Message);

        // Two texts are sent but only one vector comes back, which is expected to raise
        // InvalidOperationException.
        using var shortAnswer = Build(new RecordingHandler(HttpStatusCode.OK, "[[1]]"), new() { ["Plugins:TEI:Endpoint"] = "http://tei.test" });
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => ActivatorUtilities.CreateInstance<TEIEmbeddingService>(shortAnswer).GenerateEmbeddingsAsync(["a", "b"]));
    }
}
