/*
 * Fetches pages from the host started by UiHostFixture and checks their prerendered HTML, the
 * static assets they link and the Blazor hub socket. Every page goes through PageAsync, which
 * fails the test if a Blazor directive attribute was printed into the markup instead of being
 * bound. Some tests first store state through the REST API, an MCP tool or a direct database
 * insert, and then read the page that should show it. The fixture's Hostname is also the value the
 * fleet page test expects inside the bridge URL.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.RegularExpressions;

namespace ValraVan.Tests.Api;

/// <summary>A Standalone host whose tenant names a public hostname (the bridge endpoint derives from it).</summary>
public sealed class UiHostFixture : HostFixture
{
    public const string Hostname = "valravan.test";

    protected override Dictionary<string, string?> Settings => new() { ["Tenant:PrimaryHostname"] = Hostname };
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
    public async Task The_github_settings_tab_refuses_an_empty_token_and_shows_the_saved_api_base_url()
    {
        // The empty token must be refused with 400 before the real token and the API base URL are
        // saved, and the page must then show that saved URL as its input's value attribute.
        using var empty = await Host.Http.PutAsJsonAsync("/api/plugins/github/credentials", new { pluginKey = "github", values = new { personalAccessToken = "" } });
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
        (await Host.Http.PutAsJsonAsync("/api/plugins/github/credentials", new { pluginKey = "github", values = new { personalAccessToken = "ghp_ui" } })).EnsureSuccessStatusCode();
        (await Host.Http.PutAsJsonAsync("/api/plugins/github/config", new { pluginKey = "github", configScope = "user",
            values = new Dictionary<string, string> { ["Plugins:GitHub:ApiBaseUrl"] = "http://127.0.0.1:9/github" } })).EnsureSuccessStatusCode();

        var html = await PageAsync("/admin/plugins/github");

        Assert.Contains("Test connection", html);
        Assert.Contains("value=\"http://127.0.0.1:9/github\"", html);
    }

    [Fact]
    public async Task The_inbox_folder_tree_renders_live_buttons() =>
        Assert.Contains("All sources", await PageAsync("/inbox"));

    [Fact]
    public async Task The_focus_page_paints_its_tabs_without_an_interop_exception()
    {
        // The first eight hex characters of a fresh Guid keep the focus key distinct on every run,
        // e.g. ui-focus-3f2a9c01.
        var key = "ui-focus-" + Guid.NewGuid().ToString("N")[..8];
        await Host.CallToolAsync("focus_stage", new { focusKey = key, focusText = "First paint", agentId = "agent-ui", tasks = """[{"description":"Look"}]""" });

        var html = await PageAsync("/landscape/" + key);

        Assert.Contains("Knowledge", html);
        // Any text containing Exception fails the test, not only an exception from one tab.
        Assert.DoesNotContain("Exception", html);
    }

    [Fact]
    public async Task The_event_types_page_shows_a_saved_override()
    {
        // The connection is disposed when this block ends, before the page is fetched; the row
        // carries Host.TenantId as its tenant.
        await using (var db = Host.OpenDb())
        {
            var insert = db.CreateCommand();
            insert.CommandText = """
                INSERT INTO inbox_event_type_overrides (id, behavior, content_type, created_at, tenant_id)
                VALUES ($id, $behavior, $type, $now, $tenant)
                """;
            insert.Parameters.AddWithValue("$id", Guid.NewGuid().ToString());
            insert.Parameters.AddWithValue("$behavior", "Ignore");
            insert.Parameters.AddWithValue("$type", "ci.nightly");
            insert.Parameters.AddWithValue("$now", DateTime.UtcNow);
            insert.Parameters.AddWithValue("$tenant", Host.TenantId);
            Assert.Equal(1, await insert.ExecuteNonQueryAsync());
        }

        Assert.Contains("ci.nightly", await PageAsync("/admin/event-types"));
    }

    [Fact]
    public async Task A_message_larger_than_32_KB_keeps_the_ui_connection()
    {
        using var socket = await Host.ConnectWebSocketAsync("/_blazor");
        // SignalR handshake that picks the blazorpack protocol and ends with the 0x1E record
        // separator; the next receive takes the hub's handshake reply into a 64 KiB buffer.
        await socket.SendAsync("{\"protocol\":\"blazorpack\",\"version\":1}\u001e"u8.ToArray(), WebSocketMessageType.Text, true, default);
        var buffer = new byte[1 << 16];
        await socket.ReceiveAsync(buffer, default);

        // A blazorpack (MessagePack) invocation of an unknown method with one 40 KB string
        // argument: [1, {}, "1", "NoSuchMethod", [arg], []], behind its varint length.
        var arg = new byte[40_000];
        Array.Fill(arg, (byte)'x');
        // The 40 000 string length does not fit in one byte, so it follows as a high byte and then
        // a low byte. The body is 22 bytes of framing, the 40 000-byte payload and the closing
        // empty array, 40 023 bytes in all.
        byte[] body = [0x96, 0x01, 0x80, 0xa1, (byte)'1', 0xac, .. "NoSuchMethod"u8, 0x91, 0xda, 40_000 >> 8, 40_000 & 0xff, .. arg, 0x90];
        var length = new List<byte>();
        // Varint length prefix with seven bits per byte, low bits first, and the high bit set
        // while more bytes follow: 40 023 gives 0xD7, 0xB8, 0x02.
        for (var n = body.Length; n > 0; n >>= 7) length.Add((byte)((n & 0x7f) | (n >= 0x80 ? 0x80 : 0)));
        await socket.SendAsync(length.Concat(body).ToArray(), WebSocketMessageType.Binary, true, default);

        // The hub answers with a completion (message type 3) naming the unknown method, not a close (7).
        var reply = await socket.ReceiveAsync(buffer, default);
        Assert.Equal(WebSocketMessageType.Binary, reply.MessageType);
        // The reply starts with its own varint length. Under 128 bytes that length takes one byte,
        // so the array header sits at index 1 and the message type at index 2. A two-byte length
        // moves the type to index 3.
        Assert.Equal(3, buffer[buffer[0] < 0x80 ? 2 : 3]);
    }

    [Fact]
    public async Task Every_script_and_style_the_pages_link_is_served()
    {
        var html = await PageAsync("/");
        // Collects each src or href that points under _content/ or _framework/. The captured paths
        // are relative, so a leading slash is added before each one is fetched.
        var links = Regex.Matches(html, "(?:src|href)=\"(_(?:content|framework)/[^\"]+)\"").Select(m => m.Groups[1].Value).ToList();

        Assert.Contains("_content/ValraVan.UI/lib/force-graph.js", links);
        foreach (var link in links)
        {
            using var response = await Host.Http.GetAsync("/" + link);
            // The failure message names the link and its status code, e.g. "_content/x.js: 404".
            Assert.True(response.IsSuccessStatusCode, $"{link}: {(int)response.StatusCode}");
        }
    }

    [Fact]
    public async Task The_fleet_panel_shows_the_tenant_bridge_endpoint() =>
        Assert.Contains($"wss://{UiHostFixture.Hostname}/ws/bridge", await PageAsync("/admin/fleet"));
}
