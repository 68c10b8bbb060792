using System.Text.RegularExpressions;

namespace ValraVan.MCP.Server.Middleware;

/// <summary>
/// Middleware to handle MCP session ID injection for Streamable HTTP transport.
/// Converts the "sessionId" query parameter to the "mcp-session-id" header
/// since URL rewriting is disabled in the SDK for OAuth compatibility.
/// </summary>
public partial class McpSessionMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<McpSessionMiddleware> _logger;
    private const string SessionIdQueryParam = "sessionId";
    private const string SessionIdHeader = "mcp-session-id";

    /// <summary>
    /// Matches valid session IDs: alphanumeric, hyphens, and underscores, 1-128 chars.
    /// Per MCP spec, session IDs must be visible ASCII (0x21-0x7E).
    /// </summary>
    [GeneratedRegex(@"^[a-zA-Z0-9\-_]{1,128}\z")]
    private static partial Regex ValidSessionIdPattern();

    public McpSessionMiddleware(RequestDelegate next, ILogger<McpSessionMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // An existing mcp-session-id header always wins, and the query value is then ignored
        // without validation.
        if (context.Request.Query.TryGetValue(SessionIdQueryParam, out var sessionId) &&
            !string.IsNullOrEmpty(sessionId) &&
            !context.Request.Headers.ContainsKey(SessionIdHeader))
        {
            // With a repeated sessionId parameter, ToString joins the values with commas, which
            // the pattern rejects, so duplicates are never injected.
            var sessionIdStr = sessionId.ToString();
            // Validate format before injecting into headers
            if (ValidSessionIdPattern().IsMatch(sessionIdStr))
            {
                context.Request.Headers[SessionIdHeader] = sessionIdStr;
                _logger.LogDebug("Converted sessionId query param to {Header} header", SessionIdHeader);
            }
            else
            {
                // The request still continues without the header, and the rejected value is kept
                // out of the log.
                _logger.LogWarning("Rejected invalid sessionId format from query param");
            }
        }

        // ConfigureAwait(false) to avoid capturing sync context
        await _next(context).ConfigureAwait(false);
    }
}
