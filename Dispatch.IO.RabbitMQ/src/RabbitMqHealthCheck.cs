using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Dispatch.IO.RabbitMQ;

/// <summary>
/// Health check that reports the RabbitMQ connection state.
/// </summary>
public sealed class RabbitMqHealthCheck : IHealthCheck
{
    /// <summary>
    /// Held for the lifetime of the check and read on every health probe.
    /// </summary>
    private readonly RabbitMqConnectionManager _connectionManager;

    /// <summary>
    /// Initializes a new instance of the <see cref="RabbitMqHealthCheck"/> class.
    /// </summary>
    /// <param name="connectionManager">The connection manager to check.</param>
    public RabbitMqHealthCheck(RabbitMqConnectionManager connectionManager)
    {
        // Fails at construction so a missing manager surfaces at resolution rather than on the
        // first health probe.
        ArgumentNullException.ThrowIfNull(connectionManager);
        _connectionManager = connectionManager;
    }

    /// <inheritdoc />
    public Task<HealthCheckResult> CheckHealthAsync(
        HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        // The result only reflects the manager's IsConnected flag at call time; no probe is sent
        // to the broker, so the check completes synchronously and ignores the cancellation token.
        return Task.FromResult(
            _connectionManager.IsConnected
                ? HealthCheckResult.Healthy("RabbitMQ connection is open")
                : HealthCheckResult.Unhealthy("RabbitMQ connection is not open"));
    }
}
