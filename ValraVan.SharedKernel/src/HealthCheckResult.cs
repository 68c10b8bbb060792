namespace ValraVan.SharedKernel;

/// <summary>
/// Result of a health check operation.
/// </summary>
public class HealthCheckResult
{
    public bool IsHealthy { get; init; }
    public string? Message { get; init; }
    public Dictionary<string, object> Details { get; init; } = new();
    public TimeSpan ResponseTime { get; init; }
    /// <summary>
    /// Stamped in UTC when the instance is created, not when the check ran.
    /// </summary>
    public DateTime CheckedAt { get; init; } = DateTime.UtcNow;
}
