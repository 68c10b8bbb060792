/*
 * Registers controllers, API exploration, HttpClient, the HTTP context accessor, one default CORS
 * policy and the Swagger document. The CORS origins are read from two configuration lists that
 * must both be present, and startup stops with an exception if either is missing or holds an entry
 * that is not an absolute URI.
 */
using System.Linq;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.OpenApi;

namespace ValraVan.Api.Extensions;

public static class WebApiServiceExtensions
{
    public static void AddWebApiServices(this WebApplicationBuilder builder)
    {
        builder.Services.AddControllers();
        builder.Services.AddEndpointsApiExplorer();
        builder.Services.AddHttpClient();
        builder.Services.AddHttpContextAccessor();
        var mcpOrigins = builder.Configuration.GetSection("Cors:McpOrigins").Get<string[]>()
            ?? throw new InvalidOperationException("CORS:McpOrigins must be configured in appsettings.json or environment variables");
        var adminOrigins = builder.Configuration.GetSection("Cors:AdminOrigins").Get<string[]>()
            ?? throw new InvalidOperationException("CORS:AdminOrigins must be configured in appsettings.json or environment variables");
        // Each origin is checked before the policy is built, so a malformed entry fails startup
        // instead of silently never matching a request.
        foreach (var origin in mcpOrigins.Concat(adminOrigins))
        {
            if (!Uri.TryCreate(origin, UriKind.Absolute, out _))
                throw new InvalidOperationException($"Invalid CORS origin URI: {origin}");
        }
        // Both lists are merged and duplicates dropped. Origins listed as MCP or admin share the
        // one default policy.
        var allAllowedOrigins = mcpOrigins.Concat(adminOrigins).Distinct().ToArray();

        builder.Services.AddCors(options =>
        {
            // Credentials are allowed, so the origins are listed explicitly rather than with a
            // wildcard. Mcp-Session-Id is both accepted and exposed, so browser clients can read
            // the session header and send it back.
            options.AddDefaultPolicy(policy =>
                policy.WithOrigins(allAllowedOrigins)
                    .WithMethods("GET", "POST", "PUT", "DELETE", "OPTIONS")
                    .WithHeaders("Content-Type", "Authorization", "X-Tenant-Id", "X-Request-Id", "Mcp-Session-Id")
                    .AllowCredentials()
                    .WithExposedHeaders("X-MCP-Version", "X-MCP-Features", "Mcp-Session-Id"));
        });
// The Swagger document name "v1" is the key that the Swagger UI endpoint refers to.
builder.Services.AddSwaggerGen(c => {
            c.SwaggerDoc("v1", new OpenApiInfo {
                Title = "ValraVan API",
                Version = "v1",
                Description = "ValraVan PSA with Agentic Features - Long-term and short-term memory for AI agents"
            });
        });
    }
}
