/*
 * Turns each plugin invocation outcome into a tool analytics record without making the caller
 * wait. Record checks the argument and starts RecordSafeAsync without awaiting it. RecordSafeAsync
 * builds the record, using BuildError for the error text, and logs a failed store write at Debug
 * instead of rethrowing it.
 */
using ValraVan.Application.Abstractions;
using ValraVan.Plugin.Abstractions;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Plugins;

/// <summary>
/// <see cref="IPluginOutcomeSink"/> that routes one classified plugin
/// outcome into the existing <see cref="IToolAnalyticsStore"/>, keyed by
/// plugin name and operation.
///
/// Never throws from the write and never blocks the invoking request — a
/// failed analytics write is logged at Debug and dropped.
/// </summary>
public sealed class AnalyticsPluginOutcomeSink : IPluginOutcomeSink
{
    private readonly IToolAnalyticsStore _analytics;
    private readonly ILogger<AnalyticsPluginOutcomeSink> _logger;

    public AnalyticsPluginOutcomeSink(IToolAnalyticsStore analytics, ILogger<AnalyticsPluginOutcomeSink> logger)
    {
        _analytics = analytics ?? throw new ArgumentNullException(nameof(analytics));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public void Record(PluginInvocationOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        // The task is discarded, so Record returns before the write finishes. Failures of the
        // write are caught inside RecordSafeAsync, so they never reach the caller.
        _ = RecordSafeAsync(outcome);
    }

    private async Task RecordSafeAsync(PluginInvocationOutcome outcome)
    {
        try
        {
            // DurationMs truncates fractional milliseconds, so 12.9 ms is stored as 12. InvokedAt
            // is taken when the record is built, after the outcome was reported.
            await _analytics.RecordInvocationAsync(
                outcome.TenantId,
                outcome.UserId,
                new ToolAnalyticsRecord
                {
                    ToolName = PluginOutcomeKey.For(outcome.PluginName, outcome.Operation),
                    Success = outcome.Success,
                    DurationMs = (long)outcome.Duration.TotalMilliseconds,
                    Error = BuildError(outcome),
                    InvokedAt = DateTime.UtcNow,
                }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex,
                "Plugin outcome sink: dropped outcome for {Plugin}.{Operation} (analytics store write failed)",
                outcome.PluginName, outcome.Operation);
        }
    }

    /// <summary>
    /// Successes get null. A failure with code E1 and message boom gives "[E1] boom", and code E1
    /// with no message gives "[E1]". Without a code, Error is returned unchanged and may be null.
    /// </summary>
    private static string? BuildError(PluginInvocationOutcome outcome)
    {
        if (outcome.Success) return null;
        if (string.IsNullOrEmpty(outcome.ErrorCode)) return outcome.Error;
        if (!string.IsNullOrEmpty(outcome.Error))
            return $"[{outcome.ErrorCode}] {outcome.Error}";
        return $"[{outcome.ErrorCode}]";
    }
}
