/*
 * Registers the four diagnostics handlers in the dependency-injection container, each bound from
 * its application-layer interface to its implementation here, and returns the same collection so
 * calls can be chained.
 */
using ValraVan.Application.Abstractions.Handlers;
using ValraVan.MCP.Tools.McpTools.Diagnostics.Handlers;
using Microsoft.Extensions.DependencyInjection;

namespace ValraVan.MCP.Tools.McpTools.Diagnostics.Extensions;

public static class DiagnosticsToolsExtensions
{
    public static IServiceCollection AddDiagnosticsToolHandlers(this IServiceCollection services)
    {
        // Scoped lifetime gives each scope its own handler instance, and the container fills the
        // handlers' optional store and registry parameters only when those services are
        // registered.
        services.AddScoped<ValraVan.Application.Abstractions.Handlers.IDiagnosticsHealthHandler, ValraVan.MCP.Tools.McpTools.Diagnostics.Handlers.DiagnosticsHealthHandler>();
        services.AddScoped<ValraVan.Application.Abstractions.Handlers.IDiagnosticsResourcesHandler, ValraVan.MCP.Tools.McpTools.Diagnostics.Handlers.DiagnosticsResourcesHandler>();
        services.AddScoped<ValraVan.Application.Abstractions.Handlers.IDiagnosticsStorageHandler, ValraVan.MCP.Tools.McpTools.Diagnostics.Handlers.DiagnosticsStorageHandler>();
        services.AddScoped<ValraVan.Application.Abstractions.Handlers.IDiagnosticsPerformanceHandler, ValraVan.MCP.Tools.McpTools.Diagnostics.Handlers.DiagnosticsPerformanceHandler>();

        return services;
    }
}
