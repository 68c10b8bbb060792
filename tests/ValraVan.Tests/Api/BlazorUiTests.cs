using System.Net.WebSockets;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace ValraVan.Tests.Api;

/// <summary>A Standalone host whose tenant names a public hostname (the bridge endpoint derives from it).</summary>
public sealed class UiHostFixture : IAsyncLifetime
{
    public const string Hostname = "valravan.test";

    public RunningHost Host { get; private set; } = null!;

    public async Task InitializeAsync() =>
        Host = await RunningHost.StartAsync(new Dictionary<string, string?> { ["Tenant:PrimaryHostname"] = Hostname });

    public async Task DisposeAsync() => await Host.DisposeAsync();
}

/// <summary>
/// The Blazor UI as the host serves it: the prerendered first paint of its pages, the scripts they
/// link and the UI hub. A directive attribute printed as <c>@onclick="…"</c> means a dead button.
/// </summary>
public sealed class BlazorUiTests(UiHostFixture fixture) : IClassFixture<UiHostFixture>
{
    private RunningHost Host => fixture.Host;

    private async Task<string> PageAsync(string path)
    {
        var html = await Host.Http.GetStringAsync(path);
        Assert.DoesNotMatch(@"\s@(on\w+|bind)[\w:-]*=", html);
        return html;
    }

    [Fact]
    public async Task A_never_joined_instance_is_offered_the_join_form()
    {
        var html = await PageAsync("/me/connections");

        Assert.Contains("Not connected", html);
        Assert.Contains("Join code", html);
    }

    [Fact]
    public async Task The_inbox_folder_tree_renders_live_buttons() =>
        Assert.Contains("All sources", await PageAsync("/inbox"));

    [Fact]
    public async Task The_inbox_pages_critical_and_approval_markers_select_the_danger_priorities_and_the_approval_items()
    {
        await using var inbox = await InboxDb.OpenAsync(Host);
        var run = "chip-" + Guid.NewGuid().ToString("N")[..8];
        Task<Guid> Emit(string title, string priority, string contentType = "generic") =>
            inbox.Producer.EmitAsync(inbox.Owner, new() { Title = $"{run} {title}", Priority = priority, ContentType = contentType });
        await Emit("critical", "critical");
        await Emit("urgent", "Urgent");
        await Emit("low", "low");
        await Emit("approval card", "high", "approval");
        await inbox.Store.BindWorkflowAsync(inbox.Owner, await Emit("gated", "medium"), Guid.NewGuid(), Guid.NewGuid());

        // The page's Critical and Approval chips reach the store as these markers, as inbox_list's do.
        async Task<string[]> Titles(object filter) =>
            [.. (await Host.CallToolAsync("inbox_list", filter)).GetProperty("data").GetProperty("items").EnumerateArray()
                .Select(i => i.GetProperty("title").GetString()!).Where(t => t.StartsWith(run)).Select(t => t[(run.Length + 1)..]).Order()];
        Assert.Equal(["critical", "urgent"], await Titles(new { priority = "_danger", limit = 200 }));
        Assert.Equal(["approval card", "gated"], await Titles(new { contentType = "_approval", limit = 200 }));
    }

    [Fact]
    public async Task The_focus_page_paints_its_tabs_without_an_interop_exception()
    {
        var key = "ui-focus-" + Guid.NewGuid().ToString("N")[..8];
        await Host.CallToolAsync("focus_stage", new { focusKey = key, focusText = "First paint", agentId = "agent-ui", tasks = """[{"description":"Look"}]""" });

        var html = await PageAsync("/landscape/" + key);

        Assert.Contains("Knowledge", html);
        Assert.DoesNotContain("Exception", html);
    }

    [Fact]
    public async Task The_event_types_page_shows_a_saved_override()
    {
        await using (var db = new SqliteConnection($"Data Source={Path.Combine(Host.Home, "valravan.db")};Pooling=False"))
        {
            await db.OpenAsync();
            var insert = db.CreateCommand();
            insert.CommandText = """
                INSERT INTO inbox_event_type_overrides (id, behavior, content_type, created_at, tenant_id)
                SELECT $id, 'Ignore', 'ci.nightly', $now, tenant_id FROM tenants
                """;
            insert.Parameters.AddWithValue("$id", Guid.NewGuid().ToString());
            insert.Parameters.AddWithValue("$now", DateTime.UtcNow);
            Assert.Equal(1, await insert.ExecuteNonQueryAsync());
        }

        Assert.Contains("ci.nightly", await PageAsync("/admin/event-types"));
    }

    [Fact]
    public async Task A_message_larger_than_32_KB_keeps_the_ui_connection()
    {
        using var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Authorization", "Bearer " + RunningHost.Token);
        await socket.ConnectAsync(new Uri(Host.BaseUrl.Replace("http", "ws") + "/_blazor"), default);
        await socket.SendAsync("{\"protocol\":\"blazorpack\",\"version\":1}\u001e"u8.ToArray(), WebSocketMessageType.Text, true, default);
        var buffer = new byte[1 << 16];
        await socket.ReceiveAsync(buffer, default);

        // A blazorpack (MessagePack) invocation of an unknown method with one 40 KB string
        // argument: [1, {}, "1", "NoSuchMethod", [arg], []], behind its varint length.
        var arg = new byte[40_000];
        Array.Fill(arg, (byte)'x');
        byte[] body = [0x96, 0x01, 0x80, 0xa1, (byte)'1', 0xac, .. "NoSuchMethod"u8, 0x91, 0xda, 40_000 >> 8, 40_000 & 0xff, .. arg, 0x90];
        var length = new List<byte>();
        for (var n = body.Length; n > 0; n >>= 7) length.Add((byte)((n & 0x7f) | (n >= 0x80 ? 0x80 : 0)));
        await socket.SendAsync(length.Concat(body).ToArray(), WebSocketMessageType.Binary, true, default);

        // The hub answers with a completion (message type 3) naming the unknown method, not a close (7).
        var reply = await socket.ReceiveAsync(buffer, default);
        Assert.Equal(WebSocketMessageType.Binary, reply.MessageType);
        Assert.Equal(3, buffer[buffer[0] < 0x80 ? 2 : 3]);
    }

    [Fact]
    public async Task Every_script_and_style_the_pages_link_is_served()
    {
        var html = await PageAsync("/");
        var links = Regex.Matches(html, "(?:src|href)=\"(_(?:content|framework)/[^\"]+)\"").Select(m => m.Groups[1].Value).ToList();

        Assert.Contains("_content/ValraVan.UI/lib/force-graph.js", links);
        foreach (var link in links)
        {
            using var response = await Host.Http.GetAsync("/" + link);
            Assert.True(response.IsSuccessStatusCode, $"{link}: {(int)response.StatusCode}");
        }
    }

    [Fact]
    public async Task The_fleet_panel_shows_the_tenant_bridge_endpoint() =>
        Assert.Contains($"wss://{UiHostFixture.Hostname}/ws/bridge", await PageAsync("/admin/fleet"));
}
