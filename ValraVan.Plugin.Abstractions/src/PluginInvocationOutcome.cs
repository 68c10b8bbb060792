namespace ValraVan.Plugin.Abstractions;

/// <summary>
/// Outcome of a plugin operation, suitable for handing to a <see
/// cref="IPluginMetricsSink"/>. Contains no data, only status and timing
/// metadata — so it's always safe to log.
/// </summary>
public sealed record PluginInvocationOutcome(
    string PluginName,
    string Operation,
    string? TenantId,
    string? UserId,
    bool Success,
    TimeSpan Duration,
    string? ErrorCode,
    string? Error);
