using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace ValraVan.Tests.Api;

/// <summary>
/// Starts the built API host with <c>dotnet</c> in its Standalone profile (SQLite under a temp
/// home, loopback only) and asks it for health, the UI home page and an experience round trip.
/// </summary>
public sealed class StandaloneHostTests
{
    [Fact]
    public async Task Standalone_host_starts_and_serves_health_ui_and_api()
    {
        await using var host = await RunningHost.StartAsync();
        var http = host.Http;

        using var ready = await http.GetAsync("/health/ready");
        using var readyJson = JsonDocument.Parse(await ready.Content.ReadAsStringAsync());
        var sqlite = readyJson.RootElement.GetProperty("checks").EnumerateArray()
            .Single(c => c.GetProperty("name").GetString() == "sqlite");
        Assert.Equal("Healthy", sqlite.GetProperty("status").GetString());

        // The local access gate turns away callers without the token.
        using (var anonymous = host.Anonymous())
        using (var refused = await anonymous.GetAsync("/"))
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);

        using var page = await http.GetAsync("/");
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        var html = await page.Content.ReadAsStringAsync();
        Assert.Contains("_framework/blazor.web.js", html);
        Assert.Contains("<title>Landscape</title>", html);

        Assert.Equal("Host round trip", await RunningHost.ExperienceRoundTripAsync(http, "Host round trip"));
        Assert.True(File.Exists(host.DbPath));

        // The MCP endpoint answers a tool listing with the same token.
        var tools = await host.McpAsync("tools/list");
        Assert.Contains(tools.GetProperty("tools").EnumerateArray(), t => t.GetProperty("name").GetString() == "help");
    }
}
