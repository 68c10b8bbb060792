// Stand-in for the Anthropic Messages API as 043 ClaudeAgentProvider calls it: POST {Endpoint}/v1/messages
// with the x-api-key and anthropic-version headers. Not the real service and no model: it answers from
// what it is sent. The last message decides the reply:
// - it holds tool_result blocks: a text naming each tool and what it returned (end_turn);
// - tools are offered and the text names one of them: a tool_use of that tool, its input taken from the
//   key=value (or key="some value") pairs after the name (stop_reason tool_use);
// - the system prompt asks for a triage "tier": the triage decision of OpenAIChatStandIn as JSON text;
// - otherwise: a text that says what it read.
// usage counts words: input_tokens over the system prompt and every message, output_tokens over the reply.
// Setting: AgentProviders:Claude:Endpoint=http://127.0.0.1:{port}/anthropic (any ApiKey).
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static ValraVan.StandIns.StandInServer;

namespace ValraVan.StandIns;

public static class AnthropicStandIn
{
    public static void MapAnthropic(this WebApplication app) =>
        app.MapGroup("/anthropic").MapPost("/v1/messages", async (HttpRequest request) =>
        {
            if (string.IsNullOrEmpty(request.Headers["x-api-key"]))
                return Error(401, "authentication_error", "x-api-key header is required");
            if (string.IsNullOrEmpty(request.Headers["anthropic-version"]))
                return Error(400, "invalid_request_error", "anthropic-version header is required");
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject;
            if (body?["messages"] is not JsonArray { Count: > 0 } messages)
                return Error(400, "invalid_request_error", "messages: at least one message is required");

            var model = (string?)body["model"] ?? "";
            var system = (string?)body["system"] ?? "";
            var last = messages[^1]!;
            var content = new JsonArray();
            var stop = "end_turn";
            var results = Blocks(last).Where(b => (string?)b["type"] == "tool_result").ToList();
            var text = Text(last);
            string reply;
            if (results.Count > 0)
            {
                reply = string.Join("\n", results.Select(r =>
                    $"{ToolName(messages, (string?)r["tool_use_id"])} {((bool?)r["is_error"] == true ? "failed" : "returned")}: {Shorten(Text(r))}"));
                content.Add(new JsonObject { ["type"] = "text", ["text"] = reply });
            }
            else if (OfferedTool(body["tools"] as JsonArray, text) is { } named)
            {
                var tool = named.Value;
                var input = new JsonObject();
                foreach (Match m in Regex.Matches(text[(named.Index + named.Length)..], "(\\w+)=(?:\"([^\"]*)\"|([^\\s,;]+))"))
                    input[m.Groups[1].Value] = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
                reply = input.ToJsonString();
                content.Add(new JsonObject { ["type"] = "tool_use", ["id"] = $"toolu_{Guid.NewGuid():N}", ["name"] = tool, ["input"] = input });
                stop = "tool_use";
            }
            else
            {
                reply = system.Contains("\"tier\"", StringComparison.Ordinal)
                    ? OpenAIChatStandIn.Triage(text)
                    : $"{model} read {Words(text)} words: {text}";
                content.Add(new JsonObject { ["type"] = "text", ["text"] = reply });
            }

            return Results.Json(new
            {
                id = $"msg_{Guid.NewGuid():N}",
                type = "message",
                role = "assistant",
                model,
                content,
                stop_reason = stop,
                usage = new { input_tokens = Words(system) + messages.Sum(m => Words(Text(m!))), output_tokens = Words(reply) },
            });
        });

    /// <summary>Where the first offered tool whose name stands as a word in the text is named.</summary>
    private static Match? OfferedTool(JsonArray? tools, string text) =>
        tools?.Select(t => (string?)t?["name"]).Where(n => !string.IsNullOrEmpty(n))
            .Select(n => Regex.Match(text, $"\\b{Regex.Escape(n!)}\\b")).FirstOrDefault(m => m.Success);

    /// <summary>The name of the tool_use block with this id in an earlier assistant message.</summary>
    private static string ToolName(JsonArray messages, string? id) =>
        messages.SelectMany(m => Blocks(m!)).FirstOrDefault(b => (string?)b["type"] == "tool_use" && (string?)b["id"] == id)
            ?["name"]?.GetValue<string>() ?? "tool";

    private static IEnumerable<JsonNode> Blocks(JsonNode message) =>
        message["content"] is JsonArray blocks ? blocks.OfType<JsonNode>() : [];

    /// <summary>The text of a message or block: a plain string, or its blocks' texts (tool results too) joined.</summary>
    private static string Text(JsonNode node) => node["content"] switch
    {
        JsonValue v when v.TryGetValue<string>(out var s) => s,
        JsonArray blocks => string.Join("\n", blocks.OfType<JsonNode>().Select(Text)),
        _ => (string?)node["text"] ?? "",
    };

    private static string Shorten(string text) => text.Length <= 400 ? text : text[..400] + "…";

    private static IResult Error(int status, string type, string message) =>
        Results.Json(new { type = "error", error = new { type, message } }, statusCode: status);
}
