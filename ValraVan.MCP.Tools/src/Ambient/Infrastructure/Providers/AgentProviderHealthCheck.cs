using ValraVan.Application.Abstractions;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure.Providers;

/// <summary>
/// ASP.NET Core health check for agent providers.
/// Tests availability of enabled providers and returns status.
/// </summary>
public class AgentProviderHealthCheck : IHealthCheck
{
    private readonly IEnumerable<IAgentProvider> _providers;
    private readonly AgentProviderOptions _options;
    private readonly ILogger<AgentProviderHealthCheck> _logger;

    public AgentProviderHealthCheck(IEnumerable<IAgentProvider> providers, IOptions<AgentProviderOptions> options, ILogger<AgentProviderHealthCheck> logger)
    {
        _providers = providers;
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Whether the provider is turned on in its settings; a provider without a settings section
    /// counts as enabled when it is available.
    /// </summary>
    private bool? IsEnabled(string providerId) => providerId switch
    {
        "claude" => _options.Claude.Enabled,
        "acp" => _options.Acp.Enabled,
        "a2a" => _options.A2a.Enabled,
        _ => null,
    };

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
            var enabled = IsEnabled(provider.ProviderId);
            if (enabled == true) enabledCount++;
            try
            {
                var available = await provider.IsAvailableAsync(cancellationToken).ConfigureAwait(false);
                // Keys are built from ProviderId. Two providers sharing an id overwrite each
                // other's entries.
                results[$"{provider.ProviderId}_available"] = available;

                if (available)
                {
                    // A provider without settings counts as enabled only when it is available.
                    if (enabled is null) enabledCount++;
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
