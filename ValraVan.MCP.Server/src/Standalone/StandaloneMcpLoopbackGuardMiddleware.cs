/*
 * Guards every /mcp path except /mcp/health with three checks in order: the Host must be a
 * loopback name, any Origin header must point at a loopback host, and the bearer token must pass
 * StandaloneMcpLoopbackAuthenticator. The first failed check ends the request through RejectAsync
 * with 403 or 401 and a JSON-RPC error. Other paths go straight to the next component.
 */
namespace ValraVan.MCP.Server.Standalone;

/// <summary>
/// ASP.NET middleware: rejects non-loopback <c>Host</c> header values on
/// the MCP endpoint (DNS-rebinding protection), rejects cross-origin
/// requests, and enforces bearer-token auth before the MCP middleware
/// handles a request at all. Health probes (<c>/mcp/health</c>) stay
/// open — they carry no tool surface.
/// </summary>
public sealed class StandaloneMcpLoopbackGuardMiddleware
{
    /// <summary>
    /// Compared case-insensitively against host names without a port; both the bare and the
    /// bracketed IPv6 loopback forms are listed so either spelling matches.
    /// </summary>
    private static readonly HashSet<string> LoopbackHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "localhost", "127.0.0.1", "::1", "[::1]",
    };

    private readonly RequestDelegate _next;
    private readonly StandaloneMcpLoopbackAuthenticator _auth;
    private readonly ILogger<StandaloneMcpLoopbackGuardMiddleware> _logger;

    public StandaloneMcpLoopbackGuardMiddleware(
        RequestDelegate next,
        StandaloneMcpLoopbackAuthenticator auth,
        ILogger<StandaloneMcpLoopbackGuardMiddleware> logger)
    {
        _next = next;
        _auth = auth;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var path = context.Request.Path;
        // Segment matching leaves "/mcp/health/anything" open as well, and does not guard "/mcpx".
        if (path.StartsWithSegments("/mcp") && !path.StartsWithSegments("/mcp/health"))
        {
            if (!LoopbackHosts.Contains(context.Request.Host.Host))
            {
                await RejectAsync(context, StatusCodes.Status403Forbidden, "non-loopback Host header",
                    context.Request.Host.Host).ConfigureAwait(false);
                return;
            }

            // A request with no Origin header passes this check. An Origin that is present must
            // parse as an absolute URI, so an opaque "null" origin is refused.
            if (context.Request.Headers.TryGetValue("Origin", out var origin)
                && origin.Count > 0
                && !IsLoopbackOrigin(origin.ToString()))
            {
                await RejectAsync(context, StatusCodes.Status403Forbidden, "cross-origin request",
                    origin.ToString()).ConfigureAwait(false);
                return;
            }

            // Validate receives whatever ParseBearer returns from the raw header text, including
            // when the header is absent.
            var bearer = StandaloneMcpLoopbackAuthenticator.ParseBearer(
                context.Request.Headers.Authorization.ToString());
            if (!_auth.Validate(bearer))
            {
                await RejectAsync(context, StatusCodes.Status401Unauthorized,
                    "invalid or missing loopback token", detail: null).ConfigureAwait(false);
                return;
            }
        }

        await _next(context).ConfigureAwait(false);
    }

    private static bool IsLoopbackOrigin(string origin)
        => Uri.TryCreate(origin, UriKind.Absolute, out var uri) && LoopbackHosts.Contains(uri.Host);

    /// <summary>
    /// Logs the reason and detail, then writes a JSON-RPC error with code -32001 and a null id;
    /// each caller returns right after, so _next does not run.
    /// </summary>
    private async Task RejectAsync(HttpContext context, int status, string reason, string? detail)
    {
        _logger.LogWarning(
            "Standalone MCP guard: rejected {Method} {Path} from {Ip} — {Reason} {Detail}",
            context.Request.Method, context.Request.Path, context.Connection.RemoteIpAddress, reason, detail);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        await context.Response.WriteAsJsonAsync(new
        {
            jsonrpc = "2.0",
            error = new { code = -32001, message = $"Standalone MCP endpoint: {reason}." },
            id = (object?)null,
        }).ConfigureAwait(false);
    }
}
