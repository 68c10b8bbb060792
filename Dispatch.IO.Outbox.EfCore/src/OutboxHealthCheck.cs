/*
 * Reports the outbox dispatcher as degraded if it has not yet completed a poll, or if its last
 * poll is too old. The check compares the time since the dispatcher's LastPollTime with three
 * times the configured PollInterval.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Dispatch.IO.Outbox.EfCore;

/// <summary>
/// Health check that reports degraded if the dispatcher stops polling.
/// </summary>
public sealed class OutboxHealthCheck : IHealthCheck
{
    private readonly OutboxDispatcherService _dispatcher;
    private readonly OutboxDispatcherOptions _options;

    /// <summary>
    /// Creates the health check.
    /// </summary>
    public OutboxHealthCheck(OutboxDispatcherService dispatcher, OutboxDispatcherOptions options)
    {
        _dispatcher = dispatcher;
        _options = options;
    }

    /// <inheritdoc />
    public Task<HealthCheckResult> CheckHealthAsync(
        HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        // A default DateTimeOffset means the dispatcher has not recorded a poll yet.
        if (_dispatcher.LastPollTime == default)
            return Task.FromResult(HealthCheckResult.Degraded(
                "Outbox dispatcher has not completed its first poll cycle."));

        var sincePoll = DateTimeOffset.UtcNow - _dispatcher.LastPollTime;
        // With a 5 s PollInterval the threshold is 15 s. A poll 14 s ago is healthy, while one 15
        // s ago is degraded because the comparison is strict.
        var threshold = _options.PollInterval * 3;

        return Task.FromResult(sincePoll < threshold
            ? HealthCheckResult.Healthy($"Last poll {sincePoll.TotalSeconds:F0}s ago.")
            : HealthCheckResult.Degraded(
                $"Last poll {sincePoll.TotalSeconds:F0}s ago (expected every " +
                $"{_options.PollInterval.TotalSeconds:F0}s)."));
    }
}
