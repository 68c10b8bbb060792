/*
 * Binds the "AgentRegistry" configuration section to AgentHealthMonitorOptions through the options
 * system and returns the same collection so registration calls can be chained.
 */
using ValraVan.Application.Pipeline.Workers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Extensions;

public static class AgentRegistryExtensions
{
    public static IServiceCollection AddAgentRegistryServices(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        services.Configure<AgentHealthMonitorOptions>(configuration.GetSection("AgentRegistry"));
        return services;
    }
}
