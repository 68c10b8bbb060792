using ValraVan.Application.Abstractions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Application.Pipeline.Workers;

/// <summary>
/// Background worker that monitors agent liveness and health.
/// 
/// Responsibilities:
/// 1. Scan for agents with stale heartbeats and mark them offline
/// 2. Log agent status changes
/// 3. Clean up stale registrations
/// 
/// This worker runs as a periodic background job.
/// </summary>
public class AgentHealthMonitorWorker : BackgroundService
{
    private readonly IAgentRegistry _registry;
    private readonly AgentHealthMonitorOptions _options;
    private readonly ILogger<AgentHealthMonitorWorker> _logger;

    // Track consecutive errors for exponential backoff
    private int _consecutiveErrors;

    public AgentHealthMonitorWorker(
        IAgentRegistry registry,
        IOptions<AgentHealthMonitorOptions> options,
        ILogger<AgentHealthMonitorWorker> logger)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        // If no options are supplied, the defaults are used: 15s interval, 20s initial delay, 90s
        // heartbeat timeout and 24h decommission.
        _options = options?.Value ?? new AgentHealthMonitorOptions();
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation(
            "Agent health monitor starting, interval: {Interval}s, initial delay: {Delay}s",
            _options.HealthCheckIntervalSeconds, _options.InitialDelaySeconds);

        await Task.Delay(TimeSpan.FromSeconds(_options.InitialDelaySeconds), stoppingToken)
            .ConfigureAwait(false);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await CheckAgentHealthAsync(stoppingToken).ConfigureAwait(false);
                // Any completed sweep clears the failure count, so the next wait falls back to the
                // normal interval.
                _consecutiveErrors = 0;
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                _logger.LogInformation("Agent health monitor stopping gracefully");
                break;
            }
            catch (Exception ex)
            {
                _consecutiveErrors++;
                _logger.LogError(ex, "Agent health monitor encountered error (consecutive: {ErrorCount})", _consecutiveErrors);
            }

            // Exponential backoff on errors, otherwise normal interval
            var delay = _consecutiveErrors > 0
                ? TimeSpan.FromSeconds(Math.Min(60, _options.HealthCheckIntervalSeconds * Math.Pow(2, _consecutiveErrors - 1)))
                : TimeSpan.FromSeconds(_options.HealthCheckIntervalSeconds);

            // A shutdown during this wait throws out of ExecuteAsync rather than taking the
            // graceful log path above. The same applies to the initial delay.
            await Task.Delay(delay, stoppingToken).ConfigureAwait(false);
        }
    }

    private async Task CheckAgentHealthAsync(CancellationToken ct)
    {
        var onlineAgents = await _registry.GetAvailableAsync(
            userId: null, ct).ConfigureAwait(false);

        var staleCount = 0;

        await WorkerResilience.ForEachItemAsync(
            onlineAgents,
            async agent =>
            {
                // The timeout check on the next line compares only elapsed wall-clock seconds, so
                // a heartbeat stamped in the future never counts as stale.
                var timeSinceHeartbeat = DateTime.UtcNow - agent.LastHeartbeat;

                if (timeSinceHeartbeat.TotalSeconds > _options.HeartbeatTimeoutSeconds)
                {
                    _logger.LogWarning(
                        "Agent {AgentId} heartbeat stale ({Seconds}s ago), marking offline",
                        agent.AgentId, (int)timeSinceHeartbeat.TotalSeconds);

                    await _registry.UpdateStatusAsync(
                        agent.AgentId, AgentStatus.Offline, ct).ConfigureAwait(false);
                    // The callback increments this shared counter, so the total is only exact if
                    // ForEachItemAsync runs items one at a time.
                    staleCount++;
                }
            },
            agent => $"agent:{agent.AgentId}",
            _logger,
            ct).ConfigureAwait(false);

        if (staleCount > 0)
        {
            _logger.LogInformation("Health check marked {Count} agents as offline", staleCount);
        }
        else
        {
            // The count is taken before the sweep, so agents that failed their own update still
            // count as online here.
            _logger.LogDebug("Health check passed: {Count} agents online", onlineAgents.Count);
        }

        // Decommissioning runs after the stale sweep, so agents marked Offline in this pass
        // are already in a terminal state. They are still removed only once their last heartbeat
        // is older than DecommissionAfterSeconds.
        await DecommissionDeadAgentsAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Permanently removes agents that have been unreachable for longer than
    /// <see cref="AgentHealthMonitorOptions.DecommissionAfterSeconds"/>.
    /// Only agents that are in a terminal state (Offline) and
    /// have no remaining work assigned are eligible.
    /// </summary>
    private async Task DecommissionDeadAgentsAsync(CancellationToken ct)
    {
        // Zero or any negative value turns decommissioning off, which also skips the full registry
        // read.
        if (_options.DecommissionAfterSeconds <= 0)
            return;

        var allAgents = await _registry.GetAllAsync(ct).ConfigureAwait(false);
        if (allAgents.Count == 0)
            return;

        // All agents in one pass are measured against a single timestamp, so each one is judged by
        // the same cut-off.
        var now = DateTime.UtcNow;
        var threshold = TimeSpan.FromSeconds(_options.DecommissionAfterSeconds);
        var decommissioned = 0;

        await WorkerResilience.ForEachItemAsync(
            allAgents,
            async agent =>
            {
                // Only decommission agents that are already in a terminal state
                if (agent.Status != AgentStatus.Offline)
                {
                    return;
                }

                // Do not decommission agents that still carry work
                if (agent.CurrentTasks is { Count: > 0 })
                {
                    return;
                }

                // An agent stays in the registry until its heartbeat age reaches the threshold.
                // With the default 86400 seconds, that is a full 24 hours.
                if (now - agent.LastHeartbeat < threshold)
                {
                    return;
                }

                _logger.LogInformation(
                    "Decommissioning dead agent {AgentId} (status={Status}, last heartbeat {Hours:F1}h ago)",
                    agent.AgentId, agent.Status, (now - agent.LastHeartbeat).TotalHours);

                // The agent's UserId is passed through with its id when it is removed.
                await _registry.UnregisterAsync(
                    agent.AgentId, agent.UserId, ct).ConfigureAwait(false);
                decommissioned++;
            },
            agent => $"agent:{agent.AgentId}",
            _logger,
            ct).ConfigureAwait(false);

        if (decommissioned > 0)
        {
            _logger.LogInformation("Decommissioned {Count} dead agents", decommissioned);
        }
    }
}

/// <summary>
/// Configuration for the agent health monitor worker.
/// </summary>
public class AgentHealthMonitorOptions
{
    /// <summary>
    /// How often (in seconds) to run the health check sweep.
    /// Default: 15 seconds.
    /// </summary>
    public int HealthCheckIntervalSeconds { get; set; } = 15;

    /// <summary>
    /// Initial delay before starting health checks.
    /// Gives time for agents to complete startup.
    /// Default: 20 seconds.
    /// </summary>
    public int InitialDelaySeconds { get; set; } = 20;

    /// <summary>
    /// How long (in seconds) an agent can go without heartbeat
    /// before being marked offline by the health monitor.
    /// Should be larger than the agent's HeartbeatIntervalSeconds.
    /// Default: 90 seconds.
    /// </summary>
    public int HeartbeatTimeoutSeconds { get; set; } = 90;

    /// <summary>
    /// How long (in seconds) a dead agent (Offline) can remain
    /// unreachable before being permanently removed from the registry.
    /// Set to 0 to disable decommissioning.
    /// Default: 86400 (24 hours).
    /// </summary>
    public int DecommissionAfterSeconds { get; set; } = 86400;
}
