using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace ValraVan.Tests.Api;

/// <summary>
/// The built API host run as its users run it: <c>dotnet ValraVan.Api.dll</c> in the Standalone
/// profile under a fresh temp home, on a free loopback port, with the given settings on top (as
/// environment variables, <c>Section:Key</c> names). <see cref="Http"/> carries the local token.
/// </summary>
public sealed class RunningHost : IAsyncDisposable
{
    public const string Token = "api-host-test-token";

    private readonly Process _process;
    private readonly StringBuilder _log;

    private RunningHost(Process process, StringBuilder log, string home, int port)
    {
        _process = process;
        _log = log;
        Home = home;
        Port = port;
        BaseUrl = $"http://127.0.0.1:{port}";
        Http = new HttpClient { BaseAddress = new Uri(BaseUrl), Timeout = TimeSpan.FromSeconds(60) };
        Http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token);
    }

    public string Home { get; }
    public int Port { get; }
    public string BaseUrl { get; }
    public HttpClient Http { get; }

    /// <summary>Everything the host wrote to stdout/stderr so far.</summary>
    public string Log { get { lock (_log) return _log.ToString(); } }

    /// <summary>Starts a host in a new temp home and waits until <c>/health/live</c> answers.</summary>
    public static Task<RunningHost> StartAsync(IDictionary<string, string?>? settings = null) =>
        StartAsync(Directory.CreateTempSubdirectory("valravan-host-").FullName, settings);

    /// <summary>Starts a host on an existing home (a restart keeps what the home holds).</summary>
    public static async Task<RunningHost> StartAsync(string home, IDictionary<string, string?>? settings)
    {
        // The host reads an existing loopback token instead of minting one.
        await File.WriteAllTextAsync(Path.Combine(home, "mcp-token"), Token);
        var port = FreePort();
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
        foreach (var (key, value) in settings ?? new Dictionary<string, string?>())
            start.Environment[key.Replace(":", "__")] = value;
        var log = new StringBuilder();
        var process = new Process { StartInfo = start };
        process.OutputDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        var host = new RunningHost(process, log, home, port);
        try
        {
            await host.WaitUntilLiveAsync();
        }
        catch
        {
            await host.StopAsync();
            throw;
        }
        return host;
    }

    private async Task WaitUntilLiveAsync()
    {
        var deadline = DateTime.UtcNow.AddMinutes(2);
        while (DateTime.UtcNow < deadline && !_process.HasExited)
        {
            try
            {
                using var live = await Http.GetAsync("/health/live");
                if (live.StatusCode == HttpStatusCode.OK) return;
            }
            catch (HttpRequestException) { }
            await Task.Delay(300);
        }
        Assert.Fail("The host did not come up:\n" + Log);
    }

    /// <summary>Waits until the host's log holds <paramref name="text"/>; fails with the log after the timeout.</summary>
    public async Task WaitForLogAsync(string text, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            if (Log.Contains(text, StringComparison.Ordinal)) return;
            await Task.Delay(200);
        }
        Assert.Fail($"The host never logged \"{text}\":\n" + Log);
    }

    /// <summary>Calls an MCP tool on <c>/mcp</c> (initialize, initialized, tools/call) and returns the JSON-RPC result.</summary>
    public async Task<JsonElement> McpAsync(string method, object? parameters = null)
    {
        _mcpSession ??= await OpenMcpSessionAsync();
        return await McpRequestAsync(_mcpSession, method, parameters);
    }

    /// <summary>Calls one MCP tool and returns its text content parsed as JSON where it is JSON.</summary>
    public async Task<JsonElement> CallToolAsync(string tool, object? arguments = null)
    {
        var result = await McpAsync("tools/call", new { name = tool, arguments = arguments ?? new { } });
        var text = result.GetProperty("content")[0].GetProperty("text").GetString() ?? "";
        try { return JsonDocument.Parse(text).RootElement.Clone(); }
        catch (JsonException) { return JsonSerializer.SerializeToElement(text); }
    }

    private string? _mcpSession;
    private int _mcpId;

    private async Task<string> OpenMcpSessionAsync()
    {
        using var init = await PostMcpAsync(null, new
        {
            jsonrpc = "2.0", id = Interlocked.Increment(ref _mcpId), method = "initialize",
            @params = new { protocolVersion = "2025-06-18", capabilities = new { }, clientInfo = new { name = "tests", version = "1" } },
        });
        init.EnsureSuccessStatusCode();
        var session = init.Headers.GetValues("Mcp-Session-Id").Single();
        using var initialized = await PostMcpAsync(session, new { jsonrpc = "2.0", method = "notifications/initialized" });
        return session;
    }

    private async Task<JsonElement> McpRequestAsync(string session, string method, object? parameters)
    {
        using var response = await PostMcpAsync(session, new
        {
            jsonrpc = "2.0", id = Interlocked.Increment(ref _mcpId), method, @params = parameters ?? new { },
        });
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{method}: {(int)response.StatusCode} {body}");
        // Streamable HTTP answers with an SSE stream: the reply is the last "data:" line.
        var json = body.Split('\n').Select(l => l.TrimEnd('\r'))
            .LastOrDefault(l => l.StartsWith("data:", StringComparison.Ordinal))?[5..] ?? body;
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.TryGetProperty("error", out var error))
            Assert.Fail($"{method}: {error}");
        return doc.RootElement.GetProperty("result").Clone();
    }

    private Task<HttpResponseMessage> PostMcpAsync(string? session, object message)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/mcp") { Content = JsonContent.Create(message) };
        request.Headers.Accept.ParseAdd("application/json");
        request.Headers.Accept.ParseAdd("text/event-stream");
        if (session is not null) request.Headers.Add("Mcp-Session-Id", session);
        return Http.SendAsync(request);
    }

    /// <summary>Stops the process; the home stays (for a restart).</summary>
    public async Task StopAsync()
    {
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        await _process.WaitForExitAsync();
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        Http.Dispose();
        _process.Dispose();
        try { Directory.Delete(Home, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}

/// <summary>One Standalone host shared by the tests of a class (<c>IClassFixture&lt;HostFixture&gt;</c>).</summary>
public sealed class HostFixture : IAsyncLifetime
{
    public RunningHost Host { get; private set; } = null!;

    public async Task InitializeAsync() => Host = await RunningHost.StartAsync();

    public async Task DisposeAsync() => await Host.DisposeAsync();
}
