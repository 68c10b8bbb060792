using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Plugins;

namespace ValraVan.Application.Plugins;

/// <summary>
/// When no invocation has happened inside this window, the computed status is Unknown.
/// One week is wide enough that a quiet operation still has a deterministic answer
/// (the operator can see "no recent activity" instead of "no data").
/// </summary>
public static class StatusRule
{
    /// <summary>Window length, in records: we look at up to this many most-recent invocations.</summary>
    public const int WindowSize = 20;

    /// <summary>One calendar hour — used for the Broken rule.</summary>
    public static readonly TimeSpan RecentHourWindow = TimeSpan.FromHours(1);

    /// <summary>
    /// A failure inside this window flips Ok to Degraded.
    /// </summary>
    public static readonly TimeSpan RecentFailureWindow = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Hard floor for the Unknown threshold. If nothing has happened in this long, the
    /// operator can no longer infer "currently broken" from old data — return Unknown.
    /// </summary>
    public static readonly TimeSpan UnknownThreshold = TimeSpan.FromDays(7);

    /// <summary>
    /// Pure function. No IO, no clock — every input is supplied by the caller.
    /// </summary>
    /// <param name="records">All recorded invocations for the operation, in any order. The function picks out what it needs.</param>
    /// <param name="now">The clock — production passes <see cref="DateTime.UtcNow"/>, tests pass a fixed instant.</param>
    public static OperationStatus Compute(IReadOnlyList<InvocationSample> records, DateTime now)
    {
        // An empty list is checked first so the success-rate division below never divides by zero.
        if (records.Count == 0)
        {
            return OperationStatus.Unknown;
        }

        var sevenDaysAgo = now - UnknownThreshold;
        // Only samples from the last seven days count, newest first, capped at 20. With many
        // samples sharing one timestamp, the order among ties decides which 20 remain.
        var window = records
            .Where(r => r.InvokedAt >= sevenDaysAgo)
            .OrderByDescending(r => r.InvokedAt)
            .Take(WindowSize)
            .ToList();

        if (window.Count == 0)
        {
            return OperationStatus.Unknown;
        }

        // Broken: every invocation in the last hour failed.
        var hourAgo = now - RecentHourWindow;
        var recentWindow = window.Where(r => r.InvokedAt >= hourAgo).ToList();
        // Broken needs at least one sample in the last hour; a quiet hour falls through to the rate
        // checks.
        if (recentWindow.Count > 0 && recentWindow.All(r => !r.Success))
        {
            return OperationStatus.Broken;
        }

        // For example, 9 successes among the 20 newest samples gives 0.45, which is Broken; 15 of 20
        // gives 0.75, which is Degraded.
        var successRate = (double)window.Count(r => r.Success) / window.Count;

        // A sub-50% success rate is objectively broken — Degraded is wrong, Broken is right.
        if (successRate < 0.5)
        {
            return OperationStatus.Broken;
        }

        // A failure younger than five minutes gives Degraded even when the rate is at or above 0.8;
        // a 100% rate cannot reach here with any failure present.
        var mostRecentFailure = window.Where(r => !r.Success).MaxBy(r => r.InvokedAt);
        if (mostRecentFailure is not null
            && now - mostRecentFailure.InvokedAt < RecentFailureWindow
            && successRate < 1.0)
        {
            return OperationStatus.Degraded;
        }

        // Rates from 0.5 up to but not including 0.8 are Degraded regardless of when the last
        // failure happened.
        if (successRate < 0.8)
        {
            return OperationStatus.Degraded;
        }

        return OperationStatus.Ok;
    }
}
