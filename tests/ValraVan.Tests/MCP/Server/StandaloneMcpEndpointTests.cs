/*
 * Starts a standalone MCP host in memory and posts JSON-RPC to /mcp. It is wired with
 * single-principal identity, a loopback authenticator, an in-process rate limiter and an audit
 * logger that appends to a list. InitializeAsync runs before each test and DisposeAsync after it,
 * so every test gets its own app, token directory and audit list. The authenticator writes a token
 * file under a random temp directory; startup reads it back, and requests send it as a Bearer
 * token.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using ValraVan.Application.Audit;
using ValraVan.Coordination;
using ValraVan.Coordination.InProcess;
using ValraVan.Identity.Abstractions;
using ValraVan.Identity.Standalone;
using ValraVan.MCP.Server.Extensions;
using ValraVan.MCP.Server.Standalone;

namespace ValraVan.Tests.MCP.Server;

/// <summary>/mcp as a standalone host maps it: loopback guard, single principal, rate limit, session, auth and audit middleware.</summary>
public sealed class StandaloneMcpEndpointTests : IAsyncLifetime
{
    /// <summary>
    /// This is an initialize request, which opens the session that later calls use.
    /// </summary>
    private const string Initialize =
        """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18","capabilities":{},"clientInfo":{"name":"t","version":"1"}}}""";

    /// <summary>
    /// A random directory keeps runs from sharing a token file, and DisposeAsync deletes the whole
    /// directory.
    /// </summary>
    private readonly string _tokenPath = Path.Combine(Path.GetTempPath(), "mcp-" + Guid.NewGuid().ToString("N"), "mcp-token");
    private readonly List<AuditEvent> _audit = new();
    private WebApplication _app = null!;
    private HttpClient _client = null!;
    private string _token = null!;

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.AddIdentity(identity => identity.UseSinglePrincipal());
        builder.Services.AddAuthorization();
        builder.Services.AddSingleton(new StandaloneMcpLoopbackAuthenticator(_tokenPath));
        builder.Services.AddSingleton<IRateLimiter>(new InProcessRateLimiter());
        builder.Services.AddMcpRateLimiting();
        builder.Services.AddSingleton<IAuditLogger>(new ListAuditLogger(_audit));
        // With a stateful transport, initialize returns an mcp-session-id that later calls must
        // send back.
        builder.Services.AddMcpServer().WithHttpTransport(o => o.Stateless = false); // as AddMcp sets it
        _app = builder.Build();
        _app.UseAuthentication();
        _app.UseAuthorization();
        // loopbackGuard turns on the host, origin and token checks, and the OAuth endpoints are
        // left unmapped.
        _app.MapMcpDistributed(loopbackGuard: true, mapOAuthEndpoints: false);
        await _app.StartAsync();
        _client = _app.GetTestClient();
        // The file is read after StartAsync, and Trim drops any trailing newline before the token
        // is compared.
        _token = File.ReadAllText(_tokenPath).Trim();
    }

    public async Task DisposeAsync()
    {
        await _app.DisposeAsync();
        Directory.Delete(Path.GetDirectoryName(_tokenPath)!, recursive: true);
    }

    private Task<HttpResponseMessage> PostAsync(string body, string? token, string? host = null, string? origin = null, string? session = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/mcp") { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        // Both media types are accepted, because the MCP streamable HTTP transport may answer with
        // either JSON or an event stream.
        request.Headers.Accept.ParseAdd("application/json");
        request.Headers.Accept.ParseAdd("text/event-stream");
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (host is not null) request.Headers.Host = host;
        if (origin is not null) request.Headers.Add("Origin", origin);
        if (session is not null) request.Headers.Add("mcp-session-id", session);
        return _client.SendAsync(request);
    }

    [Fact]
    public async Task Loopback_caller_with_the_token_is_served_and_its_tool_call_audited_as_the_principal()
    {
        var init = await PostAsync(Initialize, _token);
        Assert.Equal(HttpStatusCode.OK, init.StatusCode);
        Assert.Contains("serverInfo", await init.Content.ReadAsStringAsync());
        // The tools/call below needs this session id, or the stateful transport has no session to
        // route it to.
        var session = init.Headers.GetValues("mcp-session-id").Single();

        // The tool "nope" is unknown and the arguments hold a password. The call must still be
        // audited exactly once, with the tool name as resource, the single principal as actor and
        // the password value redacted.
        var call = await PostAsync("""{"jsonrpc":"2.0","id":2,"method":"tools/call","params":{"name":"nope","arguments":{"password":"x"}}}""", _token, session: session);

        Assert.Equal(HttpStatusCode.OK, call.StatusCode);
        var audited = Assert.Single(_audit);
        Assert.Equal(AuditAction.McpToolInvoked, audited.Action);
        Assert.Equal("nope", audited.ResourceId);
        Assert.Equal("Local User@local", audited.ActorId);
        Assert.Equal("{\"password\":\"[REDACTED]\"}", audited.Metadata!["arguments"]);
    }

    /// <summary>
    /// A missing or wrong token gives 401. The right token with a foreign Host or Origin gives 403,
    /// while a loopback host and origin on other ports give 200. The literal "&lt;token&gt;" is
    /// swapped for the real token because attribute arguments must be constants.
    /// </summary>
    [Theory]
    [InlineData(null, null, null, HttpStatusCode.Unauthorized)]
    [InlineData("wrong", null, null, HttpStatusCode.Unauthorized)]
    [InlineData("<token>", "evil.example", null, HttpStatusCode.Forbidden)]
    [InlineData("<token>", null, "http://evil.example", HttpStatusCode.Forbidden)]
    [InlineData("<token>", "127.0.0.1:5000", "http://localhost:3000", HttpStatusCode.OK)]
    public async Task Guard_refuses_missing_tokens_rebinding_hosts_and_foreign_origins(string? token, string? host, string? origin, HttpStatusCode expected)
    {
        var response = await PostAsync(Initialize, token == "<token>" ? _token : token, host, origin);

        Assert.Equal(expected, response.StatusCode);
    }

    [Fact]
    public async Task Health_stays_open_without_a_token_and_the_token_survives_a_restart()
    {
        var health = await _client.GetAsync("/mcp/health");

        Assert.Equal(HttpStatusCode.OK, health.StatusCode);
        // A second authenticator on the same path accepts the token, so the token lives in the
        // file across instances.
        Assert.True(new StandaloneMcpLoopbackAuthenticator(_tokenPath).Validate(_token));
        // The token file must be readable and writable by its owner only. GetUnixFileMode is not
        // supported on Windows, so this assertion only runs on Unix-like systems.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(_tokenPath));
    }

    private sealed class ListAuditLogger(List<AuditEvent> events) : IAuditLogger
    {
        /// <summary>
        /// Both log methods append to the shared list, and every query returns that whole list,
        /// ignoring its filters.
        /// </summary>
        public void Log(AuditEvent auditEvent) => events.Add(auditEvent);
        public Task LogAsync(AuditEvent auditEvent, CancellationToken cancellationToken = default) { events.Add(auditEvent); return Task.CompletedTask; }
        public Task<IReadOnlyList<AuditEvent>> GetByActorAsync(string actorId, DateTime? from = null, DateTime? until = null, int limit = 100, CancellationToken cancellationToken = default) => Task.FromResult<IReadOnlyList<AuditEvent>>(events);
        public Task<IReadOnlyList<AuditEvent>> GetByResourceAsync(string resourceType, string? resourceId = null, DateTime? from = null, DateTime? until = null, int limit = 100, CancellationToken cancellationToken = default) => Task.FromResult<IReadOnlyList<AuditEvent>>(events);
        public Task<IReadOnlyList<AuditEvent>> GetByActionAsync(AuditAction action, DateTime? from = null, DateTime? until = null, int limit = 100, CancellationToken cancellationToken = default) => Task.FromResult<IReadOnlyList<AuditEvent>>(events);
        public Task<IReadOnlyList<AuditEvent>> GetRecentAsync(int limit = 100, CancellationToken cancellationToken = default) => Task.FromResult<IReadOnlyList<AuditEvent>>(events);
    }
}
