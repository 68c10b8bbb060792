// Stand-in for an ACP agent (Agent Client Protocol: newline-delimited JSON-RPC) as 010 AcpClient talks to
// it, over stdio (043 AcpConnectionPool starts AgentProviders:Acp:Command with its Args) or over TCP (088
// AgentRunnerWorker dials a bridge agent's acpHost:acpPort). Not a real agent and no model: it answers from
// what it is sent.
// - initialize → {protocolVersion:1, agentInfo}; session/new {cwd,mcpServers} → {sessionId} (kept per
//   connection); session/prompt {sessionId,prompt:[{type:"text",text}]} on an unknown session → error.
// - Each "tool:<name>" word in the prompt is reported as one tool call (session/update tool_call, then
//   tool_call_update completed); the stand-in runs no tool.
// - A prompt with "fail:<reason>" answers the prompt request with a JSON-RPC error whose message is the
//   reason (to the end of its line).
// - Otherwise it streams agent_message_chunk updates saying what it read, a cost_update with word counts
//   (inputTokens: prompt words, outputTokens: reply words), and ends with {stopReason:"end_turn",usage}.
// Run: dotnet ValraVan.StandIns.dll acp (stdio), or dotnet ValraVan.StandIns.dll acp --port 5545 (TCP, 127.0.0.1).
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static ValraVan.StandIns.StandInServer;

namespace ValraVan.StandIns;

public static class AcpAgentStandIn
{
    /// <summary>Entry for <c>acp [--port N]</c>: TCP until killed with a port, stdio otherwise.</summary>
    public static void Run(string[] args)
    {
        if (args is ["--port", var port])
        {
            StartTcp(int.Parse(port));
            Thread.Sleep(Timeout.Infinite);
        }
        var utf8 = new UTF8Encoding(false);
        ServeAsync(new StreamReader(Console.OpenStandardInput(), utf8),
            new StreamWriter(Console.OpenStandardOutput(), utf8) { AutoFlush = true }).GetAwaiter().GetResult();
    }

    /// <summary>Listens on 127.0.0.1:<paramref name="port"/> (0: a free port), one agent per connection.</summary>
    public static TcpListener StartTcp(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception e) when (e is SocketException or ObjectDisposedException) { return; }
                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        var stream = client.GetStream();
                        try { await ServeAsync(new StreamReader(stream, Encoding.UTF8), new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true }); }
                        catch (IOException) { }
                    }
                });
            }
        });
        return listener;
    }

    /// <summary>Answers requests line by line until the client closes its end.</summary>
    public static async Task ServeAsync(TextReader input, TextWriter output)
    {
        var sessions = new HashSet<string>();
        while (await input.ReadLineAsync() is { } line)
        {
            if (string.IsNullOrWhiteSpace(line) || JsonNode.Parse(line) is not JsonObject message) continue;
            // Replies to requests the agent made (permission answers) and notifications need no answer.
            if (message["method"] is null || message["id"] is not { } id) continue;
            var p = message["params"] as JsonObject ?? new JsonObject();
            switch ((string?)message["method"])
            {
                case "initialize":
                    await SendAsync(output, new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id.DeepClone(), ["result"] = new JsonObject
                    {
                        ["protocolVersion"] = 1,
                        ["agentInfo"] = new JsonObject { ["name"] = "valravan-acp-stand-in", ["version"] = "1.0" },
                        ["agentCapabilities"] = new JsonObject(),
                    } });
                    break;
                case "session/new":
                    var sessionId = $"sess_{Guid.NewGuid():N}";
                    sessions.Add(sessionId);
                    await SendAsync(output, new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id.DeepClone(), ["result"] = new JsonObject { ["sessionId"] = sessionId } });
                    break;
                case "session/prompt":
                    await PromptAsync(output, sessions, id, p);
                    break;
                default:
                    await ErrorAsync(output, id, -32601, $"Method not found: {message["method"]}");
                    break;
            }
        }
    }

    private static async Task PromptAsync(TextWriter output, HashSet<string> sessions, JsonNode id, JsonObject p)
    {
        var sessionId = (string?)p["sessionId"] ?? "";
        if (!sessions.Contains(sessionId))
        {
            await ErrorAsync(output, id, -32602, $"Unknown session '{sessionId}'");
            return;
        }
        var prompt = string.Join("\n", (p["prompt"] as JsonArray ?? []).Select(b => (string?)b?["text"]).Where(t => t is not null));
        if (Regex.Match(prompt, "fail:[ \\t]*(.+)") is { Success: true } fail)
        {
            await ErrorAsync(output, id, -32603, fail.Groups[1].Value.Trim());
            return;
        }

        var tools = Regex.Matches(prompt, "\\btool:([\\w.-]+)").Select(m => m.Groups[1].Value).ToList();
        foreach (var tool in tools)
        {
            var callId = $"call_{Guid.NewGuid():N}";
            await UpdateAsync(output, sessionId, new JsonObject { ["sessionUpdate"] = "tool_call", ["toolCallId"] = callId, ["title"] = tool, ["kind"] = "other", ["status"] = "pending" });
            await UpdateAsync(output, sessionId, new JsonObject { ["sessionUpdate"] = "tool_call_update", ["toolCallId"] = callId, ["status"] = "completed" });
        }

        var inputTokens = Words(prompt);
        var reply = $"Read {inputTokens} words in {sessionId}" + (tools.Count > 0 ? $", called {string.Join(", ", tools)}" : "") + $": {prompt}";
        foreach (var chunk in reply.Chunk(64))
            await UpdateAsync(output, sessionId, new JsonObject { ["sessionUpdate"] = "agent_message_chunk", ["content"] = new JsonObject { ["type"] = "text", ["text"] = new string(chunk) } });
        var usage = new JsonObject { ["inputTokens"] = inputTokens, ["outputTokens"] = Words(reply) };
        await UpdateAsync(output, sessionId, new JsonObject { ["sessionUpdate"] = "cost_update", ["inputTokens"] = inputTokens, ["outputTokens"] = Words(reply) });
        await SendAsync(output, new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id.DeepClone(), ["result"] = new JsonObject { ["stopReason"] = "end_turn", ["usage"] = usage } });
    }

    private static Task UpdateAsync(TextWriter output, string sessionId, JsonObject update) =>
        SendAsync(output, new JsonObject { ["jsonrpc"] = "2.0", ["method"] = "session/update", ["params"] = new JsonObject { ["sessionId"] = sessionId, ["update"] = update } });

    private static Task ErrorAsync(TextWriter output, JsonNode id, int code, string message) =>
        SendAsync(output, new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id.DeepClone(), ["error"] = new JsonObject { ["code"] = code, ["message"] = message } });

    private static Task SendAsync(TextWriter output, JsonObject message) => output.WriteLineAsync(message.ToJsonString());
}
