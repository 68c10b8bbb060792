using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace ValraVan.Tests.Api;

/// <summary>
/// Starts the built API host with <c>dotnet</c> in its Standalone profile (SQLite under a temp
/// home, loopback only) and asks it for health, the UI home page and an experience round trip.
/// </summary>
public sealed class StandaloneHostTests
{
    private const string Token = "api-host-test-token";

    [Fact]
    public async Task Standalone_host_starts_and_serves_health_ui_and_api()
    {
        var home = Directory.CreateTempSubdirectory("valravan-api-");
        // The host reads an existing loopback token instead of minting one.
        await File.WriteAllTextAsync(Path.Combine(home.FullName, "mcp-token"), Token);
        var port = FreePort();
        var log = new StringBuilder();
        using var host = StartHost(home.FullName, port, log);
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}"), Timeout = TimeSpan.FromSeconds(30) };
        try
        {
            await WaitUntilLiveAsync(http, host, log);

            using var ready = await http.GetAsync("/health/ready");
            using var readyJson = JsonDocument.Parse(await ready.Content.ReadAsStringAsync());
            var sqlite = readyJson.RootElement.GetProperty("checks").EnumerateArray()
                .Single(c => c.GetProperty("name").GetString() == "sqlite");
            Assert.Equal("Healthy", sqlite.GetProperty("status").GetString());

            // The local access gate turns away callers without the token.
            using (var anonymous = await http.GetAsync("/"))
                Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);

            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token);
            using var page = await http.GetAsync("/");
            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            var html = await page.Content.ReadAsStringAsync();
            Assert.Contains("_framework/blazor.web.js", html);
            Assert.Contains("<title>Landscape</title>", html);

            using var created = await http.PostAsJsonAsync("/api/experiences", new
            {
                category = "testing", title = "Host round trip", description = "d",
                problem = "p", solution = "s", outcome = "o", createdBy = "api-test",
            });
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();

            var read = await http.GetFromJsonAsync<JsonElement>($"/api/experiences/{id}");
            Assert.Equal("Host round trip", read.GetProperty("title").GetString());
            Assert.True(File.Exists(Path.Combine(home.FullName, "valravan.db")));
        }
        finally
        {
            if (!host.HasExited) host.Kill(entireProcessTree: true);
            await host.WaitForExitAsync();
            try { home.Delete(recursive: true); } catch (IOException) { }
        }
    }

    private static Process StartHost(string home, int port, StringBuilder log)
    {
        var dll = typeof(Program).Assembly.Location;
        var start = new ProcessStartInfo("dotnet", [dll])
        {
            WorkingDirectory = Path.GetDirectoryName(dll)!,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["VALRAVAN_HOME"] = home;
        // The local secret store does not follow VALRAVAN_HOME; keep it in the temp home too.
        start.Environment["Standalone__Secrets__FilePath"] = Path.Combine(home, "secrets.enc");
        start.Environment["Standalone__Secrets__KeyPath"] = Path.Combine(home, "secret.key");
        start.Environment["Https__HttpPort"] = port.ToString();
        start.Environment["ASPNETCORE_ENVIRONMENT"] = "Production";
        var process = new Process { StartInfo = start };
        process.OutputDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    private static async Task WaitUntilLiveAsync(HttpClient http, Process host, StringBuilder log)
    {
        var deadline = DateTime.UtcNow.AddMinutes(2);
        while (DateTime.UtcNow < deadline && !host.HasExited)
        {
            try
            {
                using var live = await http.GetAsync("/health/live");
                if (live.StatusCode == HttpStatusCode.OK) return;
            }
            catch (HttpRequestException) { }
            await Task.Delay(500);
        }
        lock (log) Assert.Fail("The host did not come up:\n" + log);
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
