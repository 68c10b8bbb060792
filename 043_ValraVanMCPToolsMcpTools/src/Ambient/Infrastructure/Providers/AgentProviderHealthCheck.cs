using ValraVan.Application.Abstractions;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Logging;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure.Providers;

/// <summary>
/// ASP.NET Core health check for agent providers.
/// Tests availability of enabled providers and returns status.
/// </summary>
public class AgentProviderHealthCheck : IHealthCheck
{
    private readonly IEnumerable<IAgentProvider> _providers;
    private readonly ILogger<AgentProviderHealthCheck> _logger;

    public AgentProviderHealthCheck(IEnumerable<IAgentProvider> providers, ILogger<AgentProviderHealthCheck> logger)
    {
        _providers = providers;
        _logger = logger;
    }

    /// <summary>
    /// This check never reports Unhealthy. The worst result is Degraded.
    /// </summary>
    public async Task<HealthCheckResult> CheckHealthAsync(
        HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        var results = new Dictionary<string, object>();
        var enabledCount = 0;
        var availableCount = 0;

        // Providers are probed one after another, so the check takes the sum of all probe times.
        foreach (var provider in _providers)
        {
            try
            {
                var available = await provider.IsAvailableAsync(cancellationToken).ConfigureAwait(false);
                // Keys are built from ProviderId. Two providers sharing an id overwrite each
                // other's entries.
                results[$"{provider.ProviderId}_available"] = available;

                if (available)
                {
                    // Both counters advance only here, for providers that report available.
                    enabledCount++;
                    availableCount++;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Health check failed for agent provider {ProviderId}", provider.ProviderId);
                results[$"{provider.ProviderId}_available"] = false;
                // The exception message is exposed in the health report data.
                results[$"{provider.ProviderId}_error"] = ex.Message;
            }
        }

        results["enabled_count"] = enabledCount;
        results["available_count"] = availableCount;
        // This enumerates _providers a second time.
        results["total_providers"] = _providers.Count();

        // If no providers are enabled, return healthy (app may not use external agents)
        if (enabledCount == 0)
        {
            return HealthCheckResult.Healthy(
                "No agent providers enabled",
                results
            );
        }

        // If all enabled providers are available, return healthy
        if (availableCount == enabledCount)
        {
            return HealthCheckResult.Healthy(
                $"{availableCount}/{enabledCount} agent providers available",
                results
            );
        }

        // If some providers are unavailable, return degraded
        if (availableCount > 0)
        {
            return HealthCheckResult.Degraded(
                $"{availableCount}/{enabledCount} agent providers available",
                data: results
            );
        }

        // If no providers available, return degraded
        return HealthCheckResult.Degraded(
            $"0/{enabledCount} agent providers available",
            data: results
        );
    }
}
