/*
 * Runs the MCP session, tool-authentication, audit and rate-limit middleware one at a time on
 * DefaultHttpContext requests. Each next delegate either records that it was reached or fails.
 * Post builds a POST whose body and response are memory streams, so the middleware can parse the
 * JSON-RPC payload and the test can read what came back. The rate-limit test uses RedisRateLimiter
 * with a local connection string, so it needs a reachable Redis server.
 */
using System.Net;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using ValraVan.Configuration.Redis;
using ValraVan.MCP.Server.Middleware;

namespace ValraVan.Tests.MCP.Server;

/// <summary>The session, tool-authentication and rate-limit middleware on their own.</summary>
public sealed class McpMiddlewareTests
{
    /// <summary>
    /// Memory streams let the body be read more than once and the written response be inspected.
    /// signedIn adds an authenticated identity whose sub is u1.
    /// </summary>
    private static HttpContext Post(string body, bool signedIn = false, string path = "/mcp")
    {
        var context = new DefaultHttpContext();
        context.Request.Method = "POST";
        context.Request.Path = path;
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Request.Body = new MemoryStream(bytes);
        context.Request.ContentLength = bytes.Length;
        context.Response.Body = new MemoryStream();
        if (signedIn) context.User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("sub", "u1")], "test"));
        return context;
    }

    /// <summary>
    /// In the first case, a query id made of letters, digits, a dash and an underscore is copied
    /// into mcp-session-id. In the second, one with a space and "!" is dropped, leaving no header
    /// at all. In the third, a header already present wins over the query.
    /// </summary>
    [Theory]
    [InlineData("abc-123_X", null, "abc-123_X")]
    [InlineData("bad id!", null, null)]
    [InlineData("abc", "from-header", "from-header")]
    public async Task Session_middleware_turns_a_valid_sessionId_query_into_the_header(string query, string? header, string? expected)
    {
        var context = new DefaultHttpContext();
        context.Request.QueryString = QueryString.Create("sessionId", query);
        if (header is not null) context.Request.Headers["mcp-session-id"] = header;
        // The next delegate does nothing; only the request headers after the call are checked.
        var middleware = new McpSessionMiddleware(_ => Task.CompletedTask, NullLogger<McpSessionMiddleware>.Instance);

        await middleware.InvokeAsync(context);

        Assert.Equal(expected, context.Request.Headers["mcp-session-id"].FirstOrDefault());
    }

    /// <summary>
    /// An anonymous tools/call gets 401, and so does a body with no method. An anonymous tools/list
    /// passes, as does a signed-in tools/call, while unparseable JSON gets 400. A refusedWith of 0
    /// means the next delegate must be reached.
    /// </summary>
    [Theory]
    [InlineData("""{"jsonrpc":"2.0","id":7,"method":"tools/call"}""", false, 401)]
    [InlineData("""{"jsonrpc":"2.0","id":7}""", false, 401)]
    [InlineData("""{"jsonrpc":"2.0","id":7,"method":"tools/list"}""", false, 0)]
    [InlineData("""{"jsonrpc":"2.0","id":7,"method":"tools/call"}""", true, 0)]
    [InlineData("""{not json""", true, 400)]
    public async Task Tool_authentication_lets_public_methods_and_signed_in_callers_through(string body, bool signedIn, int refusedWith)
    {
        var context = Post(body, signedIn);
        var reached = false;
        var middleware = new McpToolAuthenticationMiddleware(
            ctx => { reached = true; return Task.CompletedTask; },
            new HostingEnvironment { EnvironmentName = Environments.Production },
            new ConfigurationBuilder().Build(),
            NullLogger<McpToolAuthenticationMiddleware>.Instance);

        await middleware.InvokeAsync(context);

        Assert.Equal(refusedWith == 0, reached);
        if (refusedWith != 0) Assert.Equal(refusedWith, context.Response.StatusCode);
        if (refusedWith == 401)
        {
            // A 401 must name resource metadata in WWW-Authenticate and carry a JSON-RPC reply
            // that echoes request id 7.
            Assert.StartsWith("Bearer resource_metadata=", context.Response.Headers.WWWAuthenticate.ToString());
            Assert.Contains("\"id\":7", Encoding.UTF8.GetString(((MemoryStream)context.Response.Body).ToArray()));
        }
        // A passed-on request must still read its whole body from the start, so the middleware has
        // to rewind the stream after parsing it.
        if (reached) Assert.Equal(body, await new StreamReader(context.Request.Body).ReadToEndAsync());
    }

    [Fact]
    public async Task Audit_runs_a_failing_non_tool_call_once_and_lets_its_error_through()
    {
        var context = Post("""{"jsonrpc":"2.0","id":1,"method":"tools/list"}""", signedIn: true);
        var runs = 0;
        var middleware = new McpAuditMiddleware(
            _ => { runs++; throw new InvalidOperationException("handler failed"); },
            ValraVan.Tests.Api.Services.Fake<ValraVan.Application.Audit.IAuditLogger>.Create().Object,
            NullLogger<McpAuditMiddleware>.Instance);

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => middleware.InvokeAsync(context));

        Assert.Equal("handler failed", ex.Message);
        Assert.Equal(1, runs);
    }

    [Fact]
    public async Task Rate_limit_refuses_the_request_over_the_ip_limit_in_redis_and_skips_health()
    {
        // A random key prefix per run keeps counters left in Redis by earlier runs from carrying
        // over.
        using var limiter = new RedisRateLimiter(new RedisRateLimitOptions { ConnectionString = "127.0.0.1:6379", KeyPrefix = "test-" + Guid.NewGuid().ToString("N") });
        var options = Options.Create(new McpRateLimitOptions { IpLimit = 2, UserLimit = 5, Window = TimeSpan.FromMinutes(1) });
        var middleware = new McpRateLimitMiddleware(_ => Task.CompletedTask, limiter, options, NullLogger<McpRateLimitMiddleware>.Instance);
        async Task<HttpContext> Send(string path = "/mcp", bool signedIn = false)
        {
            var context = Post("{}", signedIn, path);
            context.Connection.RemoteIpAddress = IPAddress.Parse("10.1.2.3");
            await middleware.InvokeAsync(context);
            return context;
        }

        // With IpLimit 2 and one IP, the first request leaves 1 remaining, the second 0, and the
        // third gets 429 with Retry-After. The health path still answers 200 although the IP is
        // spent. A signed-in request is counted against UserLimit 5 instead, leaving 4.
        var first = await Send();
        await Send();
        var third = await Send();
        var health = await Send("/mcp/health");
        var user = await Send(signedIn: true);

        Assert.Equal("1", first.Response.Headers["X-RateLimit-Remaining"]);
        Assert.Equal(429, third.Response.StatusCode);
        Assert.False(string.IsNullOrEmpty(third.Response.Headers.RetryAfter));
        Assert.Equal(200, health.Response.StatusCode);
        Assert.Equal("4", user.Response.Headers["X-RateLimit-Remaining"]);
    }
}
