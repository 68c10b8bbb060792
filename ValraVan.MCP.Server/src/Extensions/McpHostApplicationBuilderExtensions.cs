using ValraVan.MCP.Infrastructure.Extensions;
using ValraVan.MCP.Infrastructure.Sessions;
using ValraVan.MCP.Tools.McpTools.Ambient;
using ValraVan.MCP.Tools.McpResources;
using ValraVan.MCP.Tools.PluginToolBridge;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace ValraVan.MCP.Server.Extensions;

/// <summary>
/// Builder pattern for MCP server configuration (following A2A pattern)
/// </summary>
public class McpBuilder
{
    public IServiceCollection Services { get; }
    public IConfiguration Configuration { get; }

    public McpBuilder(IServiceCollection services, IConfiguration configuration)
    {
        Services = services;
        Configuration = configuration;
    }
}

/// <summary>
/// Extension methods for configuring MCP server for distributed operation
/// </summary>
public static class McpHostApplicationBuilderExtensions
{
    /// <summary>
    /// Configures MCP server for distributed operation with REDIS session store
    /// </summary>
    public static IHostApplicationBuilder AddMcp(
        this IHostApplicationBuilder builder,
        Action<McpBuilder>? configure = null)
    {
        var mcpBuilder = new McpBuilder(builder.Services, builder.Configuration);

        // Register MCP infrastructure defaults (cache, rate limiting, A2A bridge)
        builder.Services.AddMcpInfrastructureDefaults();

        // Register Plugin Tool Registry - singleton registry + populator
        builder.Services.AddSingleton<IMcpToolRegistry, InMemoryMcpToolRegistry>();
        builder.Services.AddSingleton<PluginManifestToolPopulator>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<PluginManifestToolPopulator>());

        // Register MCP with HTTP transport, tool and resource discovery:
        //   * WithToolsFromAssembly(AmbientSemanticTools.Assembly)  -> hand-coded ambient tools
        //   * WithResourcesFromAssembly(DocumentResources.Assembly) -> MCP resources (semantic knowledge projections)
        //   * WithListToolsHandler(PluginToolHandlers.ListAsync)    -> unions hand-coded + registry tools at request time
        //   * WithCallToolHandler(PluginToolHandlers.CallAsync)     -> execution of registry-backed tools
        builder.Services.AddMcpServer()
            .WithToolsFromAssembly(typeof(AmbientSemanticTools).Assembly)
            // Native MCP resources for semantic knowledge projections (DocumentResources)
            .WithResourcesFromAssembly(typeof(DocumentResources).Assembly)
            // Tool discovery union (hand-coded ambient tools + plugin tools)
            .WithListToolsHandler(PluginToolHandlers.ListAsync)
            // Plugin tool execution
            .WithCallToolHandler(PluginToolHandlers.CallAsync)
            .WithHttpTransport(options =>
            {
                // Stateful sessions are needed for the Redis session store below. Sessions idle
                // longer than two hours are dropped, the same span as the store's TTL.
                options.Stateless = false; // Session management enabled
                options.MaxIdleSessionCount = 10000; // Connection pool management
                options.IdleTimeout = TimeSpan.FromHours(2); // Long-lived connections for workflow execution
            })
            .AddAuthorizationFilters();

        // Register Redis session store
        var redisConnectionString = builder.Configuration.GetConnectionString("Redis") ?? "localhost:6379";
        builder.Services.AddMcpRedisSessionStore(options =>
        {
            options.Configuration = redisConnectionString;
            options.KeyPrefix = "ValraVan:mcp:session:";
            options.DefaultTtl = TimeSpan.FromHours(2);
        });

        // Apply custom configuration
        configure?.Invoke(mcpBuilder);
        return builder;
    }
}
