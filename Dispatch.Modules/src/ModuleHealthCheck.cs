using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Dispatch.Modules;

/// <summary>
/// A health check that reports the state of a specific module.
/// </summary>
public sealed class ModuleHealthCheck : IHealthCheck
{
    private readonly IModuleHost _host;
    private readonly string _moduleName;
    private readonly IModuleTopologyProvider? _topologyProvider;
    private readonly Type? _moduleType;

    /// <summary>
    /// Initializes a new instance of the <see cref="ModuleHealthCheck"/> class.
    /// </summary>
    /// <param name="host">The module host.</param>
    /// <param name="moduleName">The name of the module to check.</param>
    /// <param name="topologyProvider">Optional topology provider. When provided along with <paramref name="moduleType"/>, disabled modules are reported as healthy.</param>
    /// <param name="moduleType">Optional module type for topology lookup.</param>
    public ModuleHealthCheck(IModuleHost host, string moduleName, IModuleTopologyProvider? topologyProvider = null, Type? moduleType = null)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(moduleName);
        _host = host;
        _moduleName = moduleName;
        _topologyProvider = topologyProvider;
        _moduleType = moduleType;
    }

    /// <inheritdoc />
    public Task<HealthCheckResult> CheckHealthAsync(
        HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);

        ModuleState state;
        try
        {
            // Unknown names come back from the host as KeyNotFoundException, which is turned into
            // a result below rather than thrown.
            state = _host.GetModuleState(_moduleName);
        }
        catch (KeyNotFoundException)
        {
            // An unregistered module gets the registration's configured failure status, the same
            // outcome as a stopped one.
            return Task.FromResult(new HealthCheckResult(
                context.Registration.FailureStatus,
                description: $"Module '{_moduleName}' is not registered."));
        }

        // The state name goes into the result data on every path below, so a probe can read the
        // exact state without parsing the description.
        var data = new Dictionary<string, object>
        {
            ["state"] = state.ToString()
        };

        // A running module is healthy whatever its topology; the topology lookup only happens for
        // modules that are not running.
        if (state == ModuleState.Running)
        {
            return Task.FromResult(HealthCheckResult.Healthy(
                $"Module '{_moduleName}' is running.", data: data));
        }

        // Disabled modules are expected to not be running — report as healthy
        if (_topologyProvider is not null && _moduleType is not null)
        {
            // Needs both the provider and the module type; with either missing, a disabled module
            // falls through to Degraded or failure like any other.
            var topology = _topologyProvider.GetTopology(_moduleType);
            if (topology == ModuleTopology.Disabled)
            {
                return Task.FromResult(HealthCheckResult.Healthy(
                    $"Module '{_moduleName}' is disabled by topology configuration.", data: data));
            }
        }

        // Starting and Stopping are Degraded rather than failed, so a probe taken mid-transition,
        // such as during a restart, does not report the module as down.
        if (state is ModuleState.Starting or ModuleState.Stopping)
        {
            return Task.FromResult(HealthCheckResult.Degraded(
                $"Module '{_moduleName}' is transitioning (state: '{state}').", data: data));
        }

        // Every other state maps to the registration's failure status.
        return Task.FromResult(new HealthCheckResult(
            context.Registration.FailureStatus,
            $"Module '{_moduleName}' is in state '{state}'.",
            data: data));
    }
}
