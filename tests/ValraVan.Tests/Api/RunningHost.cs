using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Application.Inbox;
using ValraVan.Infrastructure.Inbox;
using ValraVan.Plugin.Abstractions;
using ValraVan.StandIns;
using ValraVan.Storage.Abstractions;
using ValraVan.Storage.EfCore;
using ValraVan.Storage.EfCore.Sqlite;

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

    /// <summary>The Standalone profile's SQLite database under the home.</summary>
    public string DbPath => Path.Combine(Home, "valravan.db");

    /// <summary>The workspace's tenant id, as the host logged it at start.</summary>
    public string TenantId
    {
        get
        {
            var logged = Regex.Match(Log, "workspace's own id '([^']+)'");
            Assert.True(logged.Success, "The host never logged its workspace id:\n" + Log);
            return logged.Groups[1].Value;
        }
    }

    /// <summary>An open, unpooled connection to the host's database (the file is not held after disposal).</summary>
    public SqliteConnection OpenDb()
    {
        var db = new SqliteConnection($"Data Source={DbPath};Pooling=False");
        db.Open();
        return db;
    }

    /// <summary>A client on the host without the token.</summary>
    public HttpClient Anonymous() => new() { BaseAddress = new Uri(BaseUrl) };

    /// <summary>A WebSocket on <paramref name="path"/>, signed in with the token.</summary>
    public async Task<ClientWebSocket> ConnectWebSocketAsync(string path)
    {
        var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Authorization", "Bearer " + Token);
        await socket.ConnectAsync(new Uri(BaseUrl.Replace("http", "ws") + path), default);
        return socket;
    }

    /// <summary>Posts a heartbeat event to the simulate route; it must be accepted.</summary>
    public async Task SimulateHeartbeatAsync(object body)
    {
        using var response = await Http.PostAsJsonAsync("/api/admin/heartbeat/simulate", body);
        Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
    }

    /// <summary>Creates an experience (it must be created) and returns its id.</summary>
    public static async Task<string> CreateExperienceAsync(HttpClient http, string title, string category = "testing",
        string problem = "p", string solution = "s")
    {
        using var created = await http.PostAsJsonAsync("/api/experiences", new
        {
            category, title, description = problem, problem, solution, outcome = "o", createdBy = "api-test",
        });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        return (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
    }

    /// <summary>Creates an experience and returns the title read back by its id.</summary>
    public static async Task<string?> ExperienceRoundTripAsync(HttpClient http, string title) =>
        (await http.GetFromJsonAsync<JsonElement>($"/api/experiences/{await CreateExperienceAsync(http, title)}"))
            .GetProperty("title").GetString();

    /// <summary>
    /// Polls <paramref name="probe"/> until it returns a value (not null) and returns it; fails with
    /// the host's log after the timeout.
    /// </summary>
    public async Task<T> UntilAsync<T>(string what, Func<Task<T?>> probe, int seconds = 40) where T : class
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            if (await probe() is { } value) return value;
            if (DateTime.UtcNow > deadline) Assert.Fail($"Timed out waiting for {what}:\n" + Log);
            await Task.Delay(250);
        }
    }

    /// <summary>As above, for a value the probe returns as a nullable struct.</summary>
    public async Task<T> UntilAsync<T>(string what, Func<Task<T?>> probe, int seconds = 40) where T : struct =>
        (T)await UntilAsync<object>(what, async () => await probe(), seconds);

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
            // Another process of the run can take the port between FreePort and the host's bind.
            // The restart keeps the first try's log, which holds what was logged only once (the
            // minted workspace id).
            if (host.Log.Contains("address already in use"))
            {
                var again = await StartAsync(home, settings);
                lock (again._log) again._log.Insert(0, host.Log);
                return again;
            }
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
                // Only once it has bound the port: before that, another host on it could answer.
                if (live.StatusCode == HttpStatusCode.OK && Log.Contains("Now listening on")) return;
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

    /// <summary>Calls one MCP tool whose result must report success, and returns that result.</summary>
    public async Task<JsonElement> CallToolOkAsync(string tool, object? arguments = null)
    {
        var result = await CallToolAsync(tool, arguments);
        Assert.True(result.GetProperty("success").GetBoolean(), $"{tool}: {result}");
        return result;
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

/// <summary>
/// Redis databases of their own for hosts whose state lives under fixed keys (the default, 0, is
/// shared by every other host; 14 is RedisTestDb's).
/// </summary>
public static class HostRedis
{
    public const int PluginOnOff = 9;
    public const int AgentProviders = 10;
    public const int PluginServers = 12;

    /// <summary>The <c>ConnectionStrings:Redis</c> value for database <paramref name="db"/>.</summary>
    public static string On(int db) => $"127.0.0.1:6379,abortConnect=false,defaultDatabase={db}";
}

/// <summary>
/// One Standalone host shared by the tests of a class (<c>IClassFixture&lt;HostFixture&gt;</c>); a
/// subclass adds its settings.
/// </summary>
public class HostFixture : IAsyncLifetime
{
    public RunningHost Host { get; protected set; } = null!;

    protected virtual Dictionary<string, string?> Settings => [];

    public virtual async Task InitializeAsync() => Host = await RunningHost.StartAsync(Settings);

    public virtual async Task DisposeAsync() => await Host.DisposeAsync();
}

/// <summary>The stand-ins app started first, then a host whose settings point at it.</summary>
public abstract class StandInsHostFixture : HostFixture
{
    private WebApplication _standIns = null!;

    public string StandInsUrl { get; private set; } = "";

    /// <summary>The stand-ins' own settings (<c>--Key=value</c>).</summary>
    protected virtual string[] StandInSettings => [];

    public override async Task InitializeAsync()
    {
        (_standIns, StandInsUrl) = await StandInServer.StartAsync(StandInSettings);
        await base.InitializeAsync();
    }

    public override async Task DisposeAsync()
    {
        await base.DisposeAsync();
        await _standIns.DisposeAsync();
    }
}

/// <summary>
/// A host's database with the workspace's user: items come from producers (plugins, webhooks); here
/// one writes straight in.
/// </summary>
internal sealed record InboxDb(ServiceProvider Services, PostgresInboxProducer Producer, PostgresInboxStore Store, ScopeContext Owner)
    : IAsyncDisposable
{
    public static InboxDb Open(RunningHost host)
    {
        var services = new ServiceCollection().AddLogging();
        new StorageBuilder(services, new ConfigurationBuilder().Build()).UseSqlite($"Data Source={host.DbPath};Pooling=False");
        var provider = services.BuildServiceProvider();
        var factory = provider.GetRequiredService<IDbContextFactory<ValraVanDbContext>>();
        return new(provider, new PostgresInboxProducer(factory, new NoRules(), NullLogger<PostgresInboxProducer>.Instance),
            new PostgresInboxStore(factory), ScopeContext.FromAuthenticated("local-user", host.TenantId));
    }

    public ValueTask DisposeAsync() => Services.DisposeAsync();

    private sealed class NoRules : IInboxRuleEngine
    {
        public InboxItemDraft Apply(InboxItemDraft draft, string tenantId) => draft;
    }
}
