using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace ValraVan.Storage.Abstractions;

/// <summary>
/// Health check implementation for storage connection managers.
/// </summary>
public class StorageHealthCheck : IHealthCheck
{
    private readonly IStorageConnectionManager _connectionManager;
    private readonly string _name;

    /// <summary>
    /// Initializes a new instance of the <see cref="StorageHealthCheck"/> class.
    /// </summary>
    /// <param name="connectionManager">The storage connection manager to check health for.</param>
    /// <param name="name">Optional custom name for this health check. If null, uses the provider type.</param>
    public StorageHealthCheck(IStorageConnectionManager connectionManager, string? name = null)
    {
        _connectionManager = connectionManager ?? throw new ArgumentNullException(nameof(connectionManager));
        // The name falls back to ProviderType. Two checks with the same provider type and no
        // explicit name therefore share a Name.
        _name = name ?? connectionManager.ProviderType;
    }

    /// <summary>
    /// Gets the name of this health check.
    /// </summary>
    public string Name => _name;

    /// <summary>
    /// Performs the health check for the storage connection.
    /// </summary>
    /// <param name="context">The health check context.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The health check result.</returns>
    public async Task<HealthCheckResult> CheckHealthAsync(
        HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        // Any exception from the connection manager becomes an Unhealthy result instead of
        // escaping to the health check host.
        try
        {
            // Use the connection manager's health check
            var connectionHealth = await _connectionManager
                .CheckHealthAsync(cancellationToken)
                .ConfigureAwait(false);

            // Convert to Microsoft.Extensions.Diagnostics.HealthChecks result
            var data = new Dictionary<string, object>
            {
                ["providerType"] = _connectionManager.ProviderType,
                ["connectionName"] = _connectionManager.ConnectionName,
                ["responseTime"] = connectionHealth.ResponseTime.TotalMilliseconds,
                ["checkedAt"] = connectionHealth.CheckedAt.ToString("O")
            };

            // Add any additional details from the connection health check
            foreach (var detail in connectionHealth.Details)
            {
                // Detail entries can overwrite the standard keys above, such as "responseTime",
                // because they use the indexer.
                data[detail.Key] = detail.Value;
            }

            // Only healthy or unhealthy results are produced here; Degraded is never returned by
            // this check. Registrations set the failureStatus the host applies on timeout or
            // throw.
            if (connectionHealth.IsHealthy)
            {
                return HealthCheckResult.Healthy(
                    connectionHealth.Message,
                    data);
            }
            else
            {
                // No exception is attached when the connection reports unhealthy without throwing.
                return HealthCheckResult.Unhealthy(
                    connectionHealth.Message,
                    null,
                    data);
            }
        }
        catch (Exception ex)
        {
            // If the health check itself fails (e.g., cannot instantiate connection),
            // return unhealthy with the exception
            return HealthCheckResult.Unhealthy(
                $"Health check failed for {_name}: {ex.Message}",
                ex,
                new Dictionary<string, object>
                {
                    ["providerType"] = _connectionManager.ProviderType,
                    ["connectionName"] = _connectionManager.ConnectionName,
                    ["exceptionType"] = ex.GetType().Name
                });
        }
    }
}

/// <summary>
/// Aggregate health check that combines multiple storage health checks.
/// </summary>
public class AggregateHealthCheck : IHealthCheck
{
    private readonly List<IHealthCheck> _requiredChecks;
    private readonly List<IHealthCheck> _optionalChecks;

    /// <summary>
    /// Initializes a new instance of the <see cref="AggregateHealthCheck"/> class.
    /// </summary>
    /// <param name="requiredChecks">Health checks that must pass for overall health.</param>
    /// <param name="optionalChecks">Health checks that are optional (warnings if unhealthy).</param>
    public AggregateHealthCheck(
        IEnumerable<IHealthCheck> requiredChecks,
        IEnumerable<IHealthCheck>? optionalChecks = null)
    {
        ArgumentNullException.ThrowIfNull(requiredChecks);

        // Both lists are copied once at construction. Later changes to the source sequences do not
        // affect the aggregate.
        _requiredChecks = requiredChecks.ToList();
        _optionalChecks = optionalChecks?.ToList() ?? new List<IHealthCheck>();
    }

    /// <summary>
    /// Performs the aggregate health check by checking all sub-checks.
    /// </summary>
    /// <param name="context">The health check context.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The aggregate health check result.</returns>
    public async Task<HealthCheckResult> CheckHealthAsync(
        HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        // Required checks come first. The index-based isRequired test below depends on this order:
        // index < required count means required.
        var allChecks = _requiredChecks.Concat(_optionalChecks).ToList();
        var results = new Dictionary<string, HealthCheckResult>();
        var data = new Dictionary<string, object>();

        // Run all checks in parallel
        var checkTasks = allChecks.Select(async (check, index) =>
        {
            // Checks that are not StorageHealthCheck get a name from their position, such as
            // "check_0". StorageHealthCheck names can repeat, and repeated names overwrite each
            // other's entries in results and data.
            var checkName = check is StorageHealthCheck storageCheck
                ? storageCheck.Name
                : $"check_{index}";

            try
            {
                var result = await check.CheckHealthAsync(context, cancellationToken).ConfigureAwait(false);
                // All checks start before any is awaited, so they run concurrently and share the
                // one cancellation token.
                return (checkName, result, isRequired: index < _requiredChecks.Count);
            }
            catch (Exception ex)
            {
                // An exception becomes an Unhealthy result, so one failing check does not fault
                // Task.WhenAll and hide the others.
                return (checkName, HealthCheckResult.Unhealthy(
                    $"Check failed: {ex.Message}", ex), isRequired: index < _requiredChecks.Count);
            }
        });

        // Task.WhenAll keeps the input order, so the results stay in required-then-optional order
        // when they are merged.
        var checkResults = await Task.WhenAll(checkTasks).ConfigureAwait(false);

        var overallHealthy = false;
        var overallDegraded = false;
        var descriptionParts = new List<string>();

        // With no checks at all, neither flag is set and the result is Healthy with "All 0 health
        // checks passed."
        foreach (var (checkName, result, isRequired) in checkResults)
        {
            results[checkName] = result;
            data[$"{checkName}_status"] = result.Status.ToString();
            data[$"{checkName}_description"] = result.Description ?? "No description";

            if (result.Data != null)
            {
                foreach (var kv in result.Data)
                {
                    // Sub-check data is prefixed with the check name, for example
                    // "s3_responseTime", so keys from different checks do not collide.
                    data[$"{checkName}_{kv.Key}"] = kv.Value;
                }
            }

            // Determine overall status
            if (result.Status == HealthStatus.Unhealthy)
            {
                if (isRequired)
                {
                    // This flag is set only when a required check is unhealthy. It selects the
                    // Unhealthy result below.
                    overallHealthy = true; // A required check failed
                    descriptionParts.Add($"Required check '{checkName}' failed: {result.Description}");
                }
                else
                {
                    overallDegraded = true; // An optional check failed
                    descriptionParts.Add($"Optional check '{checkName}' failed: {result.Description}");
                }
            }
            else if (result.Status == HealthStatus.Degraded)
            {
                if (isRequired)
                {
                    // A degraded required check degrades the whole result but does not make it
                    // unhealthy.
                    overallDegraded = true;
                    descriptionParts.Add($"Required check '{checkName}' degraded: {result.Description}");
                }
                else
                {
                    overallDegraded = true;
                    descriptionParts.Add($"Optional check '{checkName}' degraded: {result.Description}");
                }
            }
        }

        // Add summary data
        data["totalChecks"] = allChecks.Count;
        data["requiredChecks"] = _requiredChecks.Count;
        data["optionalChecks"] = _optionalChecks.Count;

        // The required-failure case is tested first, so it takes precedence over any degraded or
        // optional failure.
        if (overallHealthy)
        {
            return HealthCheckResult.Unhealthy(
                $"One or more required health checks failed. {string.Join(" ", descriptionParts)}",
                null,
                data);
        }
        else if (overallDegraded)
        {
            return HealthCheckResult.Degraded(
                $"One or more optional health checks failed or degraded. {string.Join(" ", descriptionParts)}",
                null,
                data);
        }
        else
        {
            return HealthCheckResult.Healthy(
                $"All {allChecks.Count} health checks passed.",
                data);
        }
    }
}
