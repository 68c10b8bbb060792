namespace ValraVan.RegionPacks.Abstractions;

/// <summary>
/// Aggregated time-tracking totals for a workweek, including regular and overtime hours.
/// </summary>
/// <param name="WorkedMinutes">Total minutes worked across the workweek.</param>
/// <param name="RegularMinutes">Minutes worked that count as regular time.</param>
/// <param name="OvertimeMinutes">Minutes worked that count as overtime.</param>
/// <param name="OvertimeMultiplier">Pay multiplier to apply to overtime minutes.</param>
public readonly record struct WorkweekRollup(
    int WorkedMinutes,
    int RegularMinutes,
    int OvertimeMinutes,
    decimal OvertimeMultiplier);
