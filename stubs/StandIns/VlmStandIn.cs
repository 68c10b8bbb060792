// Stand-in for an OpenAI-compatible vision-language model server as 062 (VLMVisionService, VLMPlugin)
// calls it. Not a model: no vision model can be had here, so it answers from what it is sent. Each
// image (a data: URL image_url part) is described by what its bytes say: format, width × height and
// size. A request without images (heartbeat triage falling back to Plugins:VLM:Endpoint) is answered as
// OpenAIChatStandIn answers it. The plugin calls absolute /v1/… paths, so this group sits at the root.
// - POST /v1/chat/completions {model,messages[{role,content: string | [{type:text,text}|{type:image_url,image_url:{url}}]}]}
//   → {model,choices:[{message:{role,content}}],usage}
// - GET /v1/models
// Settings: Plugins:VLM:Endpoint=http://127.0.0.1:{port}, Plugins:VLM:DefaultModel (any).
using System.Buffers.Binary;
using System.Text.Json.Nodes;
using static ValraVan.StandIns.StandInServer;

namespace ValraVan.StandIns;

public static class VlmStandIn
{
    public static void MapVlm(this WebApplication app)
    {
        app.MapGet("/v1/models", () => Results.Json(new { @object = "list", data = new[] { new { id = "stand-in-vlm", @object = "model" } } }));

        app.MapPost("/v1/chat/completions", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject;
            var parts = (body?["messages"] as JsonArray ?? []).Where(m => (string?)m?["role"] == "user")
                .SelectMany(m => m!["content"] is JsonArray list ? list.OfType<JsonObject>() : []).ToList();
            var images = parts.Where(p => (string?)p["type"] == "image_url").Select(p => (string?)p["image_url"]?["url"] ?? "").ToList();
            if (images.Count == 0) return OpenAIChatStandIn.Complete(body);
            var text = string.Join(" ", parts.Where(p => (string?)p["type"] == "text").Select(p => (string?)p["text"]));
            return OpenAIChatStandIn.Reply(body!, string.Join(" ", images.Select(Describe)), Words(text) + images.Count);
        });
    }

    /// <summary>"A 320×200 PNG image (1234 bytes)." from a data: URL; what the bytes are when they are no known image.</summary>
    private static string Describe(string url)
    {
        var comma = url.IndexOf(',');
        byte[] bytes;
        try { bytes = url.StartsWith("data:", StringComparison.Ordinal) && comma > 0 ? Convert.FromBase64String(url[(comma + 1)..]) : []; }
        catch (FormatException) { bytes = []; }
        var size = Size(bytes);
        return size is { } s
            ? $"A {s.Width}×{s.Height} {s.Format} image ({bytes.Length} bytes)."
            : bytes.Length == 0 ? "No image data could be read." : $"{bytes.Length} bytes that are not a PNG, JPEG or GIF image.";
    }

    private static (string Format, int Width, int Height)? Size(byte[] b)
    {
        if (b.Length >= 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G')
            return ("PNG", BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(20)));
        if (b.Length >= 10 && b[0] == 'G' && b[1] == 'I' && b[2] == 'F')
            return ("GIF", BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(6)), BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(8)));
        if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return null;
        // JPEG: walk the segments to the first start-of-frame marker.
        for (var at = 2; at + 9 < b.Length && b[at] == 0xFF; at += 2 + BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(at + 2)))
            if (b[at + 1] is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                return ("JPEG", BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(at + 7)), BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(at + 5)));
        return null;
    }
}
