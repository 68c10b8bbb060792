/*
 * Drives the ACP client over a transport that replays scripted JSON-RPC lines as the agent and
 * records everything the client writes. The tests check how the initialize handshake parses the
 * agent's identity. They also check a prompt turn that interleaves a permission request and
 * streamed message chunks before the final result. A table of cases covers the permission policy's
 * choice among offered options.
 */
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using ValraVan.Acp;

namespace ValraVan.Tests.Acp;

public class AcpClientTests
{
    /// <summary>An agent whose replies are scripted lines; what the client writes is kept.</summary>
    private sealed class ScriptedTransport(params string[] replies) : IAcpTransport
    {
        public MemoryStream Sent { get; } = new();
        public string Description => "scripted";
        public bool IsConnected => true;

        public Task<AcpStreams> ConnectAsync(CancellationToken cancellationToken = default)
        {
            // Each reply is one line, the unit the client reads; the trailing newline ends the
            // last message before the stream runs out.
            var input = new MemoryStream(Encoding.UTF8.GetBytes(string.Join("\n", replies) + "\n"));
            // leaveOpen keeps Sent readable after the client disposes its writer, so SentText
            // still works after the exchange.
            return Task.FromResult(new AcpStreams(new StreamReader(input), new StreamWriter(Sent, leaveOpen: true)));
        }

        public string SentText => Encoding.UTF8.GetString(Sent.ToArray());
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    private static async Task<AcpClient> Connect(ScriptedTransport t, AcpPermissionPolicy? policy = null)
    {
        var client = new AcpClient(t, NullLogger.Instance, policy);
        await client.ConnectAsync(CancellationToken.None);
        return client;
    }

    [Theory]
    [InlineData("""{"jsonrpc":"2.0","id":1,"result":{"protocolVersion":1,"agentInfo":{"name":"coder","version":"2.1"}}}""", "coder", "2.1")]
    [InlineData("""{"jsonrpc":"2.0","id":1,"result":{"protocolVersion":1,"name":"flat"}}""", "flat", "unknown")]
    [InlineData("""{"jsonrpc":"2.0","id":1}""", "unknown", "unknown")]
    public async Task Initialize_reads_the_agent_identity(string reply, string name, string version)
    {
        // A notification with no id comes first, so the client must pass over it while waiting for
        // the reply to request id 1.
        var t = new ScriptedTransport("""{"jsonrpc":"2.0","method":"note"}""", reply);
        await using var client = await Connect(t);

        var identity = await client.InitializeAndIdentifyAsync(CancellationToken.None);

        // The cases are a nested agentInfo, a flat name with no version, and no result at all;
        // each missing part reads as "unknown".
        Assert.Equal(new AcpAgentIdentity(name, version), identity);
        Assert.Contains("\"method\":\"initialize\"", t.SentText);
    }

    [Fact]
    public async Task Prompt_streams_text_and_answers_permission_requests_by_policy()
    {
        var t = new ScriptedTransport(
            """{"jsonrpc":"2.0","id":"p7","method":"session/request_permission","params":{"toolCall":{"title":"Bash rm -rf /"},"options":[{"optionId":"allow_once"},{"optionId":"reject_once"}]}}""",
            """{"jsonrpc":"2.0","method":"session/update","params":{"update":{"sessionUpdate":"agent_message_chunk","content":{"type":"text","text":"Hel"}}}}""",
            """{"jsonrpc":"2.0","method":"session/update","params":{"update":{"sessionUpdate":"agent_message_chunk","content":{"type":"text","text":"lo"}}}}""",
            """{"jsonrpc":"2.0","id":1,"result":{"stopReason":"end_turn","usage":{"inputTokens":5,"outputTokens":7}}}""");
        // Bash is denied, so the request titled "Bash rm -rf /" must be answered with the reject
        // option, sent back under the agent's string id "p7".
        await using var client = await Connect(t, new AcpPermissionPolicy(DeniedTools: ["bash"]));

        var result = await client.PromptAsync("s1", "hi", CancellationToken.None);

        // The two agent_message_chunk updates, "Hel" and "lo", are joined in order.
        Assert.Equal("Hello", result.Text);
        Assert.Equal((5, 7), (result.InputTokens, result.OutputTokens));
        Assert.Contains("\"id\":\"p7\"", t.SentText);
        Assert.Contains("\"optionId\":\"reject_once\"", t.SentText);
    }

    [Theory]
    [InlineData(AcpPermissionMode.AllowAlways, "Read", "allow_once,allow_always,reject_once", "allow_always")]
    [InlineData(AcpPermissionMode.AllowAlways, "Read", "proceed", "proceed")]
    [InlineData(AcpPermissionMode.AllowOnce, "Read", "allow_always,reject_once", null)]
    [InlineData(AcpPermissionMode.AllowOnce, "Read", "allow_always,allow_once", "allow_once")]
    [InlineData(AcpPermissionMode.Deny, "Read", "allow_always,reject_always", "reject_always")]
    [InlineData(AcpPermissionMode.AllowAlways, "BASH ls", "allow_always,reject_once", "reject_once")]
    [InlineData(AcpPermissionMode.AllowAlways, "bash", "allow_always", null)]
    public void Permission_policy_picks_from_the_offered_options(AcpPermissionMode mode, string tool, string offered, string? expected)
    {
        // By these cases, AllowOnce never takes allow_always. A title starting with a denied name
        // in any case, such as "BASH ls" for "Bash", is rejected. A denied tool offered no reject
        // option gets null.
        var policy = new AcpPermissionPolicy(mode, ["Bash"]);
        Assert.Equal(expected, policy.Choose(offered.Split(','), tool));
    }
}
