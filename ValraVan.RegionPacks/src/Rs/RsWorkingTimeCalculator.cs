using ValraVan.RegionPacks.Abstractions;

namespace ValraVan.RegionPacks.Rs;

/// <summary>
/// Full-time weekly working time of 40 hours; minutes beyond that are
/// overtime, paid with a 126% premium multiplier. Callers that need
/// part-time-specific thresholds should compose over
/// <see cref="StandardWeeklyMinutes"/> rather than modify this strategy.
/// </summary>
public sealed class RsWorkingTimeCalculator : IWorkingTimeCalculator
{
    public int StandardWeeklyMinutes => 40 * 60;

    public WorkweekRollup Split(int workedMinutes)
    {
        // Negative input is treated as zero worked minutes, so regular and overtime are never
        // negative.
        var worked = Math.Max(0, workedMinutes);
        var regular = Math.Min(worked, StandardWeeklyMinutes);
        // For example 2,700 worked minutes split into 2,400 regular and 300 overtime.
        var overtime = worked - regular;
        return new WorkweekRollup(worked, regular, overtime, OvertimeMultiplier: 1.26m);
    }
}
