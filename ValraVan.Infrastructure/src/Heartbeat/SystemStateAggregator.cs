/*
 * Builds a system-state snapshot by running three collectors at once: service health checks, the
 * agent registry and the focus store. It then derives an overall health rating from the service
 * statuses. The finished snapshot is cached for 30 seconds behind a one-slot semaphore, so
 * concurrent callers share a single build. Each collector logs its own failures and turns them
 * into a placeholder or empty result, so one failing source still yields a snapshot. Only
 * cancellation of the caller's token escapes.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Heartbeat;
using ValraVan.Application.Heartbeat.Models;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure.Heartbeat;

/// <summary>
/// Aggregates system state from health checks, agent fleet, and focus coherence.
/// </summary>
public sealed class SystemStateAggregator : ISystemStateAggregator, IDisposable
{
    /// <summary>
    /// Counted from when a build finishes, not from when it was requested.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(30);
    private readonly HealthCheckService _healthChecks;
    private readonly IAgentRegistry _agentRegistry;
    private readonly IFocusCoherenceStore _focusStore;
    private readonly ILogger<SystemStateAggregator> _logger;

    /// <summary>
    /// Null until the first successful build, and replaced only when a build completes. A build
    /// that throws leaves the previous snapshot and expiry in place.
    /// </summary>
    private SystemStateSnapshot? _cached;
    private DateTimeOffset _cacheExpiry;
    /// <summary>
    /// Allows one rebuild at a time. Callers that queue here recheck the cache after entering, so
    /// only the first of them rebuilds.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public SystemStateAggregator(
        HealthCheckService healthChecks,
        IAgentRegistry agentRegistry,
        IFocusCoherenceStore focusStore,
        ILogger<SystemStateAggregator> logger)
    {
        _healthChecks = healthChecks ?? throw new ArgumentNullException(nameof(healthChecks));
        _agentRegistry = agentRegistry ?? throw new ArgumentNullException(nameof(agentRegistry));
        _focusStore = focusStore ?? throw new ArgumentNullException(nameof(focusStore));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Returns the cached snapshot while it is still fresh. Otherwise it takes the lock, checks
    /// again and builds a new one. Cancelling ct while waiting for the lock throws before any work
    /// is done.
    /// </summary>
    public async Task<SystemStateSnapshot> GetSnapshotAsync(CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow;
        if (_cached is not null && now < _cacheExpiry)
            return _cached;

        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Rechecks with a new clock reading, because another caller may have filled the cache
            // while this one waited.
            if (_cached is not null && DateTimeOffset.UtcNow < _cacheExpiry)
                return _cached;

            var snapshot = await BuildSnapshotAsync(ct).ConfigureAwait(false);
            _cached = snapshot;
            _cacheExpiry = DateTimeOffset.UtcNow.Add(CacheTtl);
            return snapshot;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Starts all three collectors before awaiting any of them, so the snapshot takes about as long
    /// as the slowest source rather than the sum of all three.
    /// </summary>
    private async Task<SystemStateSnapshot> BuildSnapshotAsync(CancellationToken ct)
    {
        var servicesTask = CollectServiceHealthAsync(ct);
        var fleetTask = CollectFleetSummaryAsync(ct);
        var focusTask = CollectFocusSummaryAsync(ct);

        // All three collectors catch their own exceptions except a caller cancellation, which
        // propagates here; otherwise the awaits below just read the results.
        await Task.WhenAll(servicesTask, fleetTask, focusTask).ConfigureAwait(false);

        var services = await servicesTask.ConfigureAwait(false);
        var fleet = await fleetTask.ConfigureAwait(false);
        var focuses = await focusTask.ConfigureAwait(false);

        // Derived only from the service list. Fleet and focus data never affect the overall
        // health.
        var overallHealth = DetermineOverallHealth(services);

        return new SystemStateSnapshot
        {
            CapturedAt = DateTimeOffset.UtcNow,
            OverallHealth = overallHealth,
            Services = services,
            Fleet = fleet,
            ActiveFocuses = focuses
        };
    }

    private async Task<List<ServiceStatus>> CollectServiceHealthAsync(CancellationToken ct)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 10-second limit is linked to the caller's token; the limit lands in the
            // OperationCanceledException handler and reports "timeout", a caller cancel propagates.
            cts.CancelAfter(TimeSpan.FromSeconds(10));

            var report = await _healthChecks.CheckHealthAsync(cts.Token).ConfigureAwait(false);

            // One ServiceStatus per health-check entry, with the entry count used as the list
            // capacity.
            var services = new List<ServiceStatus>(report.Entries.Count);
            foreach (var (name, entry) in report.Entries)
            {
                // Any status value outside the three known ones maps to Unknown rather than
                // throwing.
                var status = entry.Status switch
                {
                    HealthStatus.Healthy => SystemHealthStatus.Healthy,
                    HealthStatus.Degraded => SystemHealthStatus.Degraded,
                    HealthStatus.Unhealthy => SystemHealthStatus.Unhealthy,
                    _ => SystemHealthStatus.Unknown
                };

                // Healthy entries never carry a note. A non-healthy entry's description is cut to
                // at most 60 characters.
                var note = status != SystemHealthStatus.Healthy && entry.Description is not null
                    ? Truncate(entry.Description, 60)
                    : null;

                services.Add(new ServiceStatus(NormalizeName(name), status, note));
            }

            return services;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("Health check timed out during system state aggregation");
            // The failure is reported as a single pseudo-service with Unknown status, which makes
            // the overall health Unknown unless something else is Unhealthy or Degraded.
            return [new ServiceStatus("HealthChecks", SystemHealthStatus.Unknown, "timeout")];
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to collect health check data");
            return [new ServiceStatus("HealthChecks", SystemHealthStatus.Unknown, "error")];
        }
    }

    private async Task<AgentFleetSummary> CollectFleetSummaryAsync(CancellationToken ct)
    {
        try
        {
            // A null userId is passed, so the count is not narrowed to one user.
            var agents = await _agentRegistry.GetAvailableAsync(userId: null, ct).ConfigureAwait(false);
            var busyCount = 0;
            foreach (var a in agents)
                if (a.Status == AgentStatus.Busy) busyCount++;

            // OnlineAgents counts every agent that is not Busy. For example, 5 agents with 2 busy
            // gives Total 5, Online 3, Busy 2.
            return new AgentFleetSummary
            {
                TotalAgents = agents.Count,
                OnlineAgents = agents.Count - busyCount,
                BusyAgents = busyCount
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to collect agent fleet data");
            // A failure yields a default summary rather than partial counts.
            return new AgentFleetSummary();
        }
    }

    private async Task<ActiveFocusSummary> CollectFocusSummaryAsync(CancellationToken ct)
    {
        try
        {
            // With no keys the second store call is skipped and an empty summary is returned.
            var keys = await _focusStore.GetAllFocusKeysAsync(ct).ConfigureAwait(false);
            if (keys.Count == 0)
                return new ActiveFocusSummary();

            var allJson = await _focusStore.GetMultipleFocusJsonAsync(keys, ct).ConfigureAwait(false);
            var activeKeys = new List<string>();
            var exploringCount = 0;

            // Entries with null JSON, unparseable JSON or a status other than exactly "active" or
            // "Active" are left out of both counts.
            foreach (var (key, json) in allJson)
            {
                if (json is null) continue;

                var (status, mode) = ParseFocusState(json);
                if (status != "active" && status != "Active") continue;

                // The four known modes are appended to the key, for example "k1: Staging". Any
                // other or missing mode leaves the bare key.
                var label = mode switch
                {
                    "Exploring" => $"{key}: Exploring",
                    "AwaitingDecision" => $"{key}: AwaitingDecision",
                    "Staging" => $"{key}: Staging",
                    "Committed" => $"{key}: Committed",
                    _ => key
                };

                activeKeys.Add(label);

                if (mode == "Exploring")
                    exploringCount++;
            }

            return new ActiveFocusSummary
            {
                ActiveCount = activeKeys.Count,
                ExploringCount = exploringCount,
                ActiveFocusKeys = activeKeys
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to collect focus state data");
            return new ActiveFocusSummary();
        }
    }

    /// <summary>
    /// Tries the lowercase property name before the capitalised one. Malformed JSON, or a property
    /// that is not a string, makes GetString or Parse throw; that is caught and returns (null,
    /// null), which the caller treats as not active.
    /// </summary>
    private static (string? status, string? mode) ParseFocusState(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var status = root.TryGetProperty("status", out var s) ? s.GetString()
                : root.TryGetProperty("Status", out var s2) ? s2.GetString() : null;
            var mode = root.TryGetProperty("mode", out var m) ? m.GetString()
                : root.TryGetProperty("Mode", out var m2) ? m2.GetString() : null;
            return (status, mode);
        }
        catch
        {
            return (null, null);
        }
    }

    /// <summary>
    /// Severity order is Unhealthy, then Degraded, then Unknown, then Healthy. For example,
    /// Healthy, Degraded and Unknown together give Degraded. An empty list gives Unknown.
    /// </summary>
    private static SystemHealthStatus DetermineOverallHealth(List<ServiceStatus> services)
    {
        if (services.Count == 0) return SystemHealthStatus.Unknown;

        var hasUnhealthy = false;
        var hasDegraded = false;
        var hasUnknown = false;

        foreach (var svc in services)
        {
            switch (svc.Status)
            {
                case SystemHealthStatus.Unhealthy:
                    hasUnhealthy = true;
                    break;
                case SystemHealthStatus.Degraded:
                    hasDegraded = true;
                    break;
                case SystemHealthStatus.Unknown:
                    hasUnknown = true;
                    break;
            }
        }

        if (hasUnhealthy) return SystemHealthStatus.Unhealthy;
        if (hasDegraded) return SystemHealthStatus.Degraded;
        if (hasUnknown) return SystemHealthStatus.Unknown;
        return SystemHealthStatus.Healthy;
    }

    /// <summary>
    /// Maps the four listed lowercase check names to display names and leaves any other name
    /// unchanged.
    /// </summary>
    private static string NormalizeName(string name) => name switch
    {
        "redis" => "Redis",
        "postgres" => "Postgres",
        "rabbitmq" => "RabbitMQ",
        "agent-providers" => "AgentProviders",
        _ => name
    };

    /// <summary>
    /// Keeps maxLength minus 3 characters and adds "...". For example, an 80-character description
    /// with a limit of 60 becomes 57 characters plus "...", 60 in all.
    /// </summary>
    private static string Truncate(string value, int maxLength) =>
        value.Length <= maxLength ? value : string.Concat(value.AsSpan(0, maxLength - 3), "...".AsSpan());

    /// <summary>
    /// Disposes only the semaphore. The injected services are not disposed here.
    /// </summary>
    public void Dispose() => _lock.Dispose();
}
