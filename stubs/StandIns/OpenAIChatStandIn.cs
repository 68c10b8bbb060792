// Stand-in for an OpenAI-style chat completions server as 035 HttpTriageChatClient calls it for heartbeat
// triage: POST {Endpoint}/v1/chat/completions {model,messages,temperature,max_tokens,response_format}.
// Not a model: it answers from what it is sent. With response_format json_object the reply is a triage
// decision read off the event text (the "Event:" and "Summary:" lines of the last user message), by the
// rules the triage system prompt states: an outage, security, expiry or breaking-change word escalates, a
// health-check, heartbeat or routine word stays silent, a merge, meeting-notes or completion word makes a
// note, anything else stays silent. Its summary is the Summary line followed by what the enrichers read
// from the event's attachments (the lines after the "System:" line: OCR text, image descriptions,
// transcripts). Without it the reply says what it read. usage counts words.
// Setting: Workers:Heartbeat:Triage:Endpoint=http://127.0.0.1:{port}/openai
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static ValraVan.StandIns.StandInServer;

namespace ValraVan.StandIns;

public static class OpenAIChatStandIn
{
    private static readonly (string Tier, string Urgency, string Category, string[] Words)[] Rules =
    [
        ("escalate", "high", "incident", ["security", "breach", "vulnerability", "cve", "outage", "down", "expired", "expires", "expiry", "breaking", "incident"]),
        ("silent", "low", "routine", ["health", "heartbeat", "routine", "ping"]),
        ("note", "medium", "update", ["merged", "meeting", "notes", "completed", "finished", "released", "closed", "done"]),
    ];

    private static readonly string[] SecurityWords = ["security", "breach", "vulnerability", "cve"];

    public static void MapOpenAIChat(this WebApplication app) =>
        app.MapGroup("/openai").MapPost("/v1/chat/completions", async (HttpRequest request) =>
            Complete(await JsonNode.ParseAsync(request.Body) as JsonObject));

    /// <summary>The completion for a chat request body (also the VLM stand-in's answer to a request without images).</summary>
    internal static IResult Complete(JsonObject? body)
    {
        if (body?["messages"] is not JsonArray { Count: > 0 } messages)
            return Results.Json(new { error = new { message = "messages is required", type = "invalid_request_error" } }, statusCode: 400);
        var user = messages.LastOrDefault(m => (string?)m?["role"] == "user")?["content"]?.ToString() ?? "";
        var reply = (string?)body["response_format"]?["type"] == "json_object"
            ? Triage(user)
            : $"read {Words(user)} words: {user}";
        return Reply(body, reply, messages.Sum(m => Words(m?["content"]?.ToString() ?? "")));
    }

    /// <summary>A chat.completion with one assistant message; usage counts words.</summary>
    internal static IResult Reply(JsonObject body, string reply, int prompt) => Results.Json(new
    {
        id = $"chatcmpl-{Guid.NewGuid():N}",
        @object = "chat.completion",
        model = (string?)body["model"] ?? "",
        choices = new[] { new { index = 0, message = new { role = "assistant", content = reply }, finish_reason = "stop" } },
        usage = new { prompt_tokens = prompt, completion_tokens = Words(reply), total_tokens = prompt + Words(reply) },
    });

    /// <summary>The triage decision, as JSON, for an event prompt (also used by the Anthropic stand-in).</summary>
    public static string Triage(string prompt)
    {
        var lines = prompt.Split('\n').Select(l => l.Trim())
            .Where(l => l.StartsWith("Event:", StringComparison.Ordinal) || l.StartsWith("Summary:", StringComparison.Ordinal)).ToList();
        var text = lines.Count > 0 ? string.Join(" ", lines) : prompt;
        var words = Regex.Matches(text.ToLowerInvariant(), "[a-z0-9]+").Select(m => m.Value).ToHashSet();
        var summary = lines.FirstOrDefault(l => l.StartsWith("Summary:", StringComparison.Ordinal))?[8..].Trim() ?? text.Trim();
        var read = string.Join(" ", prompt.Split('\n').Select(l => l.Trim())
            .SkipWhile(l => !l.StartsWith("System:", StringComparison.Ordinal)).Skip(1).Where(l => l.Length > 0));
        if (read.Length > 0) summary += " " + read;
        foreach (var (tier, urgency, category, keys) in Rules)
        {
            if (keys.FirstOrDefault(words.Contains) is not { } hit) continue;
            return JsonSerializer.Serialize(new
            {
                tier, summary, urgency, category, tags = new[] { hit },
                reason = $"the event says \"{hit}\"",
                suggested_role = tier == "escalate" ? (SecurityWords.Contains(hit) ? "security" : "sre") : null,
            });
        }
        return JsonSerializer.Serialize(new
        {
            tier = "silent", summary, urgency = "low", category = "routine", tags = Array.Empty<string>(),
            reason = "no escalation or note word in the event", suggested_role = (string?)null,
        });
    }
}
