/*
 * Exercises agent providers end to end through a running host. It covers Claude and ACP agents
 * answering A2A tasks and driving focus cursors, concurrent joins and completions on one focus,
 * and the runner worker reaching a TCP agent. It also covers heartbeat triage and the health
 * check. Every test except the health one shares the fixture's host, so each stages its own focus
 * under a fresh key. Results are read by polling tools, HTTP endpoints, logs or the host's SQLite
 * database.
 */
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using ValraVan.StandIns;

namespace ValraVan.Tests.Api;

/// <summary>
/// The host with the Claude provider on the Anthropic stand-in, the ACP provider starting the ACP
/// stand-in over stdio, the runner worker and heartbeat triage on the chat stand-in. Agents are
/// registered as a bridge registers them: over <c>/ws/bridge</c>.
/// </summary>
public sealed class AgentProviderTests(AgentProviderTests.Fixture fixture) : IClassFixture<AgentProviderTests.Fixture>
{
    /// <summary>
    /// One host serves the whole class, started by the fixture, so what one test writes remains
    /// visible to the next.
    /// </summary>
    private RunningHost Host => fixture.Host;

    [Fact]
    public async Task A2a_task_completes_with_the_claude_answer()
    {
        // The skill id equals the uid, which is what A2aAsync sends as skillId.
        await using var bridge = await Bridge.RegisterAsync(Host, new { name = "claude", uid = "tests-a2a-claude", kind = "claude", skills = new[] { "tests-a2a-claude" } });

        var task = await A2aAsync("tests-a2a-claude", "What is two plus two?");

        Assert.Equal("completed", task.GetProperty("state").GetString());
        Assert.Contains("read 5 words: What is two plus two?", AnswerText(task));
    }

    [Fact]
    public async Task Focus_join_with_claude_runs_a_tool_turn_through_the_host()
    {
        var focus = await StageAsync();
        // driver is passed as a JSON string, not an object, and names the provider that runs the
        // cursor.
        await Host.CallToolAsync("focus_join", new
        {
            focusKey = focus, agentId = "claude-explorer",
            driver = JsonSerializer.Serialize(new { providerId = "claude", instruction = "Check focus_status and report" }),
        });

        var driver = await FinishedDriverAsync(focus, "claude-explorer");
        Assert.Equal(1, driver.GetProperty("toolCallCount").GetInt32());
        // The answer carries what the host's focus_status tool returned for this focus.
        var synthesis = driver.GetProperty("synthesis").GetString()!;
        Assert.StartsWith("focus_status returned:", synthesis);
        Assert.Contains(focus, synthesis);
    }

    [Fact]
    public async Task Six_agents_joining_at_once_on_one_focus_all_join_and_keep_their_answers()
    {
        var focus = await StageAsync();
        // The stand-in answers at once, so the joins race the first agents' writes, and their
        // completions race for the same focus version.
        await Task.WhenAll(Enumerable.Range(1, 6).Select(i => Host.CallToolOkAsync("focus_join", new
        {
            focusKey = focus, agentId = $"claude-{i}",
            driver = JsonSerializer.Serialize(new { providerId = "claude", instruction = $"Answer number {i}" }),
        })));

        // Each agent's synthesis must hold its own instruction, so no answer was lost or swapped
        // under the race.
        foreach (var i in Enumerable.Range(1, 6))
            Assert.Contains($"Answer number {i}", (await FinishedDriverAsync(focus, $"claude-{i}")).GetProperty("synthesis").GetString());

        // The focus as stored (its event stream, which later reads replay) holds every completion.
        await using var db = Host.OpenDb();
        await using var query = db.CreateCommand();
        // Counts distinct agent ids rather than rows, so each of the six must have stored its
        // completion.
        query.CommandText = "SELECT COUNT(DISTINCT json_extract(EventData, '$.AgentId')) FROM Events WHERE AggregateId = $focus AND EventType = $type";
        query.Parameters.AddWithValue("$focus", focus);
        query.Parameters.AddWithValue("$type", "AgentRunCompletedEvent");
        // COUNT comes back from SQLite as a long. The lambda returns null until the count reaches
        // six, so the check is retried while completions are still being written.
        await Host.UntilAsync("six stored completions", async () => (long)(await query.ExecuteScalarAsync())! == 6 ? "six" : null, 10);
    }

    [Fact]
    public async Task Six_manual_agents_finishing_together_are_all_read_back_archived()
    {
        // Most focuses read a finished agent back Active, not all: four focuses, each finishing at once.
        var focuses = new List<string>();
        // Joins happen one after another; only the completions below run concurrently.
        foreach (var _ in Enumerable.Range(1, 4))
        {
            focuses.Add(await StageAsync());
            foreach (var i in Enumerable.Range(1, 6))
                await Host.CallToolOkAsync("focus_join", new { focusKey = focuses[^1], agentId = $"manual-{i}" });
        }
        // Six at a time: more would overrun the host's queue for a caller past its rate limit.
        foreach (var focus in focuses)
            await Task.WhenAll(Enumerable.Range(1, 6).Select(i =>
                Host.CallToolOkAsync("cursor_update", new { focusKey = focus, op = "complete_cursor", agentId = $"manual-{i}" })));

        foreach (var focus in focuses)
        {
            var cursors = (await Host.CallToolAsync("focus_status", new { focusKey = focus })).GetProperty("data").GetProperty("cursors");
            // Every cursor on each of the four focuses must read back Archived after completing.
            Assert.All(cursors.EnumerateArray(), c => Assert.Equal("Archived", c.GetProperty("status").GetString()));
        }
    }

    [Fact]
    public async Task A_second_complete_cursor_stores_no_second_completion()
    {
        var focus = await StageAsync();
        await Host.CallToolOkAsync("focus_join", new { focusKey = focus, agentId = "manual" });
        foreach (var _ in Enumerable.Range(1, 2))
            await Host.CallToolOkAsync("cursor_update", new { focusKey = focus, op = "complete_cursor", agentId = "manual" });

        await using var db = Host.OpenDb();
        await using var query = db.CreateCommand();
        query.CommandText = "SELECT COUNT(*) FROM Events WHERE AggregateId = $focus AND EventType = $type";
        query.Parameters.AddWithValue("$focus", focus);
        query.Parameters.AddWithValue("$type", "AgentRunCompletedEvent");
        // ExecuteScalar returns COUNT as a long, hence 1L: the second complete_cursor added no
        // event.
        Assert.Equal(1L, await query.ExecuteScalarAsync());
    }

    [Fact]
    public async Task Acp_agent_tool_calls_and_tokens_are_counted_and_its_error_reaches_the_a2a_caller()
    {
        var focus = await StageAsync();
        await Host.CallToolAsync("focus_join", new
        {
            focusKey = focus, agentId = "acp-explorer",
            driver = JsonSerializer.Serialize(new { providerId = "acp", instruction = "Look with tool:grep and tool:read" }),
        });
        var driver = await FinishedDriverAsync(focus, "acp-explorer");
        // Two tool calls match the two tool: names in the instruction, just as the runner case
        // below expects one call for tool:search.
        Assert.Equal(2, driver.GetProperty("toolCallCount").GetInt32());
        Assert.True(driver.GetProperty("tokensUsed").GetInt32() > 0);
        Assert.Contains("Look with tool:grep and tool:read", driver.GetProperty("synthesis").GetString());

        await using var bridge = await Bridge.RegisterAsync(Host, new { name = "acp", uid = "tests-a2a-acp", kind = "acp", skills = new[] { "tests-a2a-acp" } });
        // The text after "fail: " is what the failed task must carry as its answer.
        var task = await A2aAsync("tests-a2a-acp", "Build it, then fail: the build broke on step 3");
        Assert.Equal("failed", task.GetProperty("state").GetString());
        Assert.Equal("the build broke on step 3", AnswerText(task));
    }

    [Fact]
    public async Task Runner_worker_completes_a_cursor_through_a_tcp_acp_agent()
    {
        // Port 0 lets the system pick a free port, read back from the listener's endpoint. Stop in
        // finally frees it even when an assertion fails.
        var acp = AcpAgentStandIn.StartTcp(0);
        try
        {
            var port = ((System.Net.IPEndPoint)acp.LocalEndpoint).Port;
            // Registered with the ACP address instead of skills; its uid is the agent id the
            // cursor uses below.
            await using var bridge = await Bridge.RegisterAsync(Host, new { name = "runner", uid = "tests-runner-acp", kind = "acp", acpHost = "127.0.0.1", acpPort = port });
            var focus = await StageAsync();
            // No provider here is called "remote", so the cursor is left to the runner worker.
            await Host.CallToolAsync("focus_join", new
            {
                focusKey = focus, agentId = "tests-runner-acp",
                driver = JsonSerializer.Serialize(new { providerId = "remote", instruction = "Sum up with tool:search" }),
            });

            var driver = await FinishedDriverAsync(focus, "tests-runner-acp");
            Assert.Equal(1, driver.GetProperty("toolCallCount").GetInt32());
            Assert.True(driver.GetProperty("tokensUsed").GetInt32() > 0);
            Assert.EndsWith("called search: Sum up with tool:search", driver.GetProperty("synthesis").GetString());
        }
        finally
        {
            acp.Stop();
        }
    }

    [Fact]
    public async Task Triage_takes_each_tier_from_the_model_and_lists_the_silent_one()
    {
        // Each heartbeat gets a new entity key, so runs against the shared host never reuse one.
        foreach (var summary in new[] { "Outage: the billing database is down", "PR 42 merged into main", "Health check passed on api-7" })
            await Host.SimulateHeartbeatAsync(new { summary, source = "tests", entityKey = $"tests:{Guid.NewGuid():N}" });

        // Without the model, keyed events at normal priority would all be notes of low urgency.
        await Host.WaitForLogAsync("Triage: escalate | Outage: the billing database is down | high");
        await Host.WaitForLogAsync("Triage: note | PR 42 merged into main | medium");
        await Host.WaitForLogAsync("Triage: silent | Health check passed on api-7 | low");

        // The decision is logged before it is acted on: wait for the silent row.
        await using var db = Host.OpenDb();
        await using var query = db.CreateCommand();
        query.CommandText = "SELECT Reason FROM silent_events WHERE Summary = $summary";
        query.Parameters.AddWithValue("$summary", "Health check passed on api-7");
        Assert.Equal("the event says \"health\"", await Host.UntilAsync("the silent row", () => query.ExecuteScalarAsync()));
    }

    [Fact]
    public async Task Health_check_is_degraded_with_one_provider_down()
    {
        // This host is separate from the shared one. The ACP command points at a file that does
        // not exist, so that provider is enabled but cannot start, while Claude is up.
        await using var host = await RunningHost.StartAsync(new Dictionary<string, string?>
        {
            ["AgentProviders:Claude:Enabled"] = "true",
            ["AgentProviders:Claude:ApiKey"] = "stand-in",
            ["AgentProviders:Claude:Endpoint"] = $"{fixture.StandInsUrl}/anthropic",
            ["AgentProviders:Acp:Enabled"] = "true",
            ["AgentProviders:Acp:Command"] = Path.Combine(Path.GetTempPath(), "no-such-acp-agent"),
        });

        var health = await host.Http.GetFromJsonAsync<JsonElement>("/health");
        var check = health.GetProperty("checks").EnumerateArray().Single(c => c.GetProperty("name").GetString() == "agent-providers");
        Assert.Equal("Degraded", check.GetProperty("status").GetString());
        // "available/enabled agent providers available": the ACP provider is enabled and not available.
        var counts = check.GetProperty("description").GetString()!.Split(' ')[0].Split('/').Select(int.Parse).ToArray();
        // For a description such as "1/2 agent providers available", counts is [1, 2]; the assert
        // passes when fewer providers are available than enabled.
        Assert.True(counts[0] < counts[1], check.ToString());
    }

    private async Task<string> StageAsync()
    {
        // A fresh key per call keeps focuses apart on the shared host; the N format writes the
        // Guid as 32 hex digits.
        var focus = $"tests-agents-{Guid.NewGuid():N}";
        // tasks is a JSON array passed as a string, here holding one task.
        await Host.CallToolAsync("focus_stage", new { focusKey = focus, focusText = "Agent provider checks", agentId = "setter", tasks = """[{"description":"look"}]""" });
        return focus;
    }

    /// <summary>Polls focus_status until the agent's cursor holds a synthesis or an error.</summary>
    private async Task<JsonElement> FinishedDriverAsync(string focus, string agentId) =>
        (await Host.UntilAsync($"{agentId} to finish on {focus}", async () =>
        {
            // Single fails if the agent has no cursor or more than one. An error string fails the
            // test at once instead of polling on.
            var status = await Host.CallToolAsync("focus_status", new { focusKey = focus });
            var driver = status.GetProperty("data").GetProperty("cursors").EnumerateArray()
                .Single(c => c.GetProperty("agentId").GetString() == agentId).GetProperty("driver");
            if (driver.GetProperty("error").ValueKind == JsonValueKind.String)
                Assert.Fail($"{agentId}: {driver.GetProperty("error")}");
            // Returning null means not finished yet; a synthesis string ends the wait with the
            // whole driver object.
            return driver.GetProperty("synthesis").ValueKind == JsonValueKind.String ? driver : (JsonElement?)null;
        }, 60));

    /// <summary>Sends message/send for the skill and polls tasks/get until the task leaves "working".</summary>
    private async Task<JsonElement> A2aAsync(string skill, string text)
    {
        using var sent = await Host.Http.PostAsJsonAsync("/a2a", new
        {
            jsonrpc = "2.0", id = 1, method = "message/send",
            @params = new { skillId = skill, message = new { role = "user", parts = new[] { new { type = "text", text } } } },
        });
        // message/send answers with the task id, which the tasks/get polling below looks up.
        var id = (await sent.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("result").GetProperty("id").GetString();
        return (await Host.UntilAsync($"A2A task {id} to finish", async () =>
        {
            using var got = await Host.Http.PostAsJsonAsync("/a2a", new { jsonrpc = "2.0", id = 2, method = "tasks/get", @params = new { id } });
            var status = (await got.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("result").GetProperty("status");
            // Any state other than working ends the wait, so completed and failed tasks are both
            // returned.
            return status.GetProperty("state").GetString() != "working" ? status : (JsonElement?)null;
        }, 60));
    }

    /// <summary>
    /// Reads the text of the status message's first part, which is the answer, or the error for a
    /// failed task.
    /// </summary>
    private static string? AnswerText(JsonElement status) =>
        status.GetProperty("message").GetProperty("parts")[0].GetProperty("text").GetString();

    /// <summary>A bridge connection on /ws/bridge holding one registered agent until disposed.</summary>
    private sealed class Bridge(ClientWebSocket socket) : IAsyncDisposable
    {
        public static async Task<Bridge> RegisterAsync(RunningHost host, object agent)
        {
            var socket = await host.ConnectWebSocketAsync("/ws/bridge");
            // Taken before sending, so only a heartbeat after this registration counts. The uids
            // are fixed and the host is shared, so an older heartbeat for the same uid may already
            // be listed.
            var since = DateTime.UtcNow;
            var message = JsonSerializer.SerializeToUtf8Bytes(new { type = "register_agents", agents = new[] { agent } });
            await socket.SendAsync(message, WebSocketMessageType.Text, true, default);
            // Registered when the user's agent list shows it with a heartbeat from this connection.
            var uid = JsonSerializer.SerializeToElement(agent).GetProperty("uid").GetString();
            await host.UntilAsync($"agent {uid} to be registered", async () =>
                (await host.Http.GetFromJsonAsync<JsonElement>("/a2a/agents")).GetProperty("agents").EnumerateArray().Any(a =>
                    a.GetProperty("agentId").GetString() == uid && a.GetProperty("lastHeartbeat").GetDateTime() >= since) ? "registered" : null, 15);
            return new Bridge(socket);
        }

        public async ValueTask DisposeAsync()
        {
            // The host may already have dropped the connection; the close error is ignored so that
            // disposal still releases the socket.
            try { await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", default); }
            catch (WebSocketException) { }
            socket.Dispose();
        }
    }

    /// <summary>The stand-ins, then a host on a Redis database of its own: the agent uids above are fixed.</summary>
    public sealed class Fixture : StandInsHostFixture
    {
        protected override Dictionary<string, string?> Settings => new()
        {
            ["ConnectionStrings:Redis"] = HostRedis.On(HostRedis.AgentProviders),
            ["AgentProviders:Claude:Enabled"] = "true",
            ["AgentProviders:Claude:ApiKey"] = "stand-in",
            ["AgentProviders:Claude:Endpoint"] = $"{StandInsUrl}/anthropic",
            ["AgentProviders:Acp:Enabled"] = "true",
            ["AgentProviders:Acp:Command"] = "dotnet",
            ["AgentProviders:Acp:Args:0"] = typeof(StandInServer).Assembly.Location,
            ["AgentProviders:Acp:Args:1"] = "acp",
            ["Workers:Heartbeat:Triage:Endpoint"] = $"{StandInsUrl}/openai",
            ["Workers:AgentRunner:IntervalSeconds"] = "1",
        };
    }
}
