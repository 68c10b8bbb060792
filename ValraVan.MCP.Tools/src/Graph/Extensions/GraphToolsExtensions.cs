/*
 * Registers the four graph tool handlers (traverse, stats, link and unlink) in the
 * dependency-injection container, each against its application-layer interface. It returns the
 * collection for chaining.
 */
using ValraVan.Application.Abstractions.Handlers;
using ValraVan.Application.Interfaces;
using ValraVan.MCP.Tools.McpTools.Graph.Handlers;
using Microsoft.Extensions.DependencyInjection;

namespace ValraVan.MCP.Tools.McpTools.Graph.Extensions;

public static class GraphToolsExtensions
{
    public static IServiceCollection AddGraphToolHandlers(this IServiceCollection services)
    {
        // Scoped lifetime creates one handler per scope. GraphUnlinkHandler needs
        // IExperienceGraphService registered, since its constructor has no default for it.
        services.AddScoped<ValraVan.Application.Abstractions.Handlers.IGraphTraverseHandler, ValraVan.MCP.Tools.McpTools.Graph.Handlers.GraphTraverseHandler>();
        services.AddScoped<ValraVan.Application.Abstractions.Handlers.IGraphStatsHandler, ValraVan.MCP.Tools.McpTools.Graph.Handlers.GraphStatsHandler>();
        services.AddScoped<ValraVan.Application.Abstractions.Handlers.IGraphLinkHandler, ValraVan.MCP.Tools.McpTools.Graph.Handlers.GraphLinkHandler>();
        services.AddScoped<ValraVan.Application.Abstractions.Handlers.IGraphUnlinkHandler, ValraVan.MCP.Tools.McpTools.Graph.Handlers.GraphUnlinkHandler>();

        return services;
    }
}
