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

    [Fact]
    public async Task A_signed_in_caller_has_one_request_quota_whatever_address_it_calls_from()
    {
        await using var host = await RunningHost.StartAsync();

        // The global limit is 100 requests a minute per key, with 10 more queued.
        for (var i = 0; i < 100; i++)
            using (var spent = await SendAsync("10.0.0.1", default))
                Assert.Equal(HttpStatusCode.OK, spent.StatusCode);

        // From another address the same subject's quota is spent: ten calls queue and one is refused.
        using var cancel = new CancellationTokenSource();
        var calls = Enumerable.Range(0, 11).Select(_ => SendAsync("10.0.0.2", cancel.Token)).ToList();
        using var first = await await Task.WhenAny(calls);
        cancel.Cancel();
        Assert.Equal(HttpStatusCode.TooManyRequests, first.StatusCode);

        Task<HttpResponseMessage> SendAsync(string address, CancellationToken ct)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "/api/tenant/info");
            request.Headers.Add("X-Forwarded-For", address);
            return host.Http.SendAsync(request, ct);
        }
    }
}
