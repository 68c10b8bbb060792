// Stand-in for a text-embeddings-inference (TEI) server as 059 (TEIEmbeddingService,
// TEIRerankerService, TEIPlugin) calls it. Not a model: a text's vector is its words hashed into
// 384 buckets (a bag of words), L2-normalised when asked; a rerank score is the cosine of the query's
// and the text's vectors, so texts sharing more words with the query rank higher. The health probe
// is an absolute /health, so this group sits at the root.
// - POST /embed {inputs: string|string[], normalize} → [[float…]] (one vector per input, in order)
// - POST /rerank {query, texts} → [{index,score}], highest score first
// - GET /health
// Settings: Embeddings:Provider=tei, Plugins:TEI:Endpoint=http://127.0.0.1:{port}/ (the embed call
// is relative to it), Plugins:TEI:RerankEndpoint=http://127.0.0.1:{port}.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ValraVan.StandIns;

public static class TeiStandIn
{
    public const int Dimension = 384;

    public static void MapTei(this WebApplication app)
    {
        app.MapGet("/health", () => Results.Ok());

        app.MapPost("/embed", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject;
            var inputs = body?["inputs"] switch
            {
                JsonArray many => many.Select(i => (string?)i ?? "").ToList(),
                JsonValue one => [(string?)one ?? ""],
                _ => null,
            };
            if (inputs is null or { Count: 0 })
                return Results.Json(new { error = "inputs cannot be empty", error_type = "Validation" }, statusCode: 422);
            var normalize = (bool?)body!["normalize"] ?? true;
            return Results.Json(inputs.Select(text => Embed(text, normalize)).ToList());
        });

        app.MapPost("/rerank", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject;
            if ((string?)body?["query"] is not { } query || body["texts"] is not JsonArray { Count: > 0 } texts)
                return Results.Json(new { error = "query and texts are required", error_type = "Validation" }, statusCode: 422);
            var q = Embed(query, true);
            return Results.Json(texts.Select((t, index) => new { index, score = Embed((string?)t ?? "", true).Zip(q, (a, b) => a * b).Sum() })
                .OrderByDescending(r => r.score).ToList());
        });
    }

    /// <summary>The text's words hashed (FNV-1a) into <see cref="Dimension"/> counts.</summary>
    private static float[] Embed(string text, bool normalize)
    {
        var vector = new float[Dimension];
        foreach (Match word in Regex.Matches(text.ToLowerInvariant(), "[\\p{L}\\p{N}]+"))
        {
            var hash = 2166136261u;
            foreach (var c in word.Value) hash = (hash ^ c) * 16777619u;
            vector[hash % Dimension] += 1;
        }
        var length = MathF.Sqrt(vector.Sum(v => v * v));
        if (normalize && length > 0)
            for (var i = 0; i < vector.Length; i++) vector[i] /= length;
        return vector;
    }
}
