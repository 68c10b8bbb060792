using ValraVan.MCP.Infrastructure.Extensions;
using ValraVan.MCP.Server.Endpoints;
using ValraVan.MCP.Server.Middleware;
using ValraVan.MCP.Server.Standalone;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace ValraVan.MCP.Server.Extensions;

/// <summary>
/// Extension methods for mapping MCP endpoints to the application
/// </summary>
public static class McpDistributedExtensions
{
    /// <summary>
    /// Maps MCP endpoints for distributed server implementation.
    /// </summary>
    /// <param name="loopbackGuard">
    /// When true (standalone mode), mounts <see cref="StandaloneMcpLoopbackGuardMiddleware"/>
    /// at the top of the pipeline to restrict <see cref="StandaloneMcpLoopbackAuthenticator"/>
    /// access to loopback connections.
    /// </param>
    /// <param name="mapOAuthEndpoints">
    /// When true, maps <see cref="OAuthEndpoints"/> under <c>/mcp/oauth</c>.
    /// </param>
    public static WebApplication MapMcpDistributed(
        this WebApplication app,
        bool loopbackGuard,
        bool mapOAuthEndpoints,
        string basePath = "/mcp")
    {
        // The authenticator is resolved here so it is built at startup rather than on the first
        // request.
        if (loopbackGuard)
        {
            // Touch the singleton so it is created at boot.
            _ = app.Services.GetRequiredService<StandaloneMcpLoopbackAuthenticator>();

            // Install before anything that could emit a response so a bad loopback source
            // gets rejected as fast as possible.
            app.UseMiddleware<StandaloneMcpLoopbackGuardMiddleware>();
        }

        // Install Redis-based per-tenant rate limiting FIRST — before session/auth middleware
        // to prevent unauthenticated request churn (CWE-770).
        McpRateLimitExtensions.UseMcpRateLimiting(app);

        // Install session middleware BEFORE MCP endpoint mapping (must be in pipeline first)
        app.UseMiddleware<McpSessionMiddleware>();

        // Install tool authentication middleware BEFORE MapMcp so it actually intercepts /mcp requests
        app.UseMiddleware<McpToolAuthenticationMiddleware>();

        // Install audit middleware AFTER authentication so HttpContext.User is populated
        app.UseMiddleware<McpAuditMiddleware>();

        // MapMcp must come after the middleware above. Otherwise /mcp requests would reach the
        // endpoint without the auth and body checks.
        app.MapMcp(basePath);

        // Register health check endpoint (anonymous access)
        app.MapGet($"{basePath}/health", () => Results.Ok(new
        {
            status = "healthy",
            timestamp = DateTime.UtcNow,
            server = new
            {
                name = "ValraVan MCP Server",
                version = "1.0.0",
                protocol = "ModelContextProtocol v1.0.0",
                transport = "redis"
            }
        })).WithName("MCP_Distributed_Health").AllowAnonymous();

        if (mapOAuthEndpoints)
        {
            // Fixed to /mcp/oauth regardless of basePath. This matches the registration URL
            // advertised by OAuthDiscoveryMiddleware.
            app.MapMcpOAuthEndpoints("/mcp/oauth");
        }

        return app;
    }
}
