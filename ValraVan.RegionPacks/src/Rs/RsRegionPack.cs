using ValraVan.RegionPacks.Abstractions;

namespace ValraVan.RegionPacks.Rs;

/// <summary>
/// Serbia region pack: leave types, holiday calendar, working time and
/// per-diem rules.
/// </summary>
public sealed class RsRegionPack : IRegionPack
{
    public string JurisdictionCode => "RS";
    /// <summary>
    /// A version label, constant across all dates.
    /// </summary>
    public string PackVersion => "RS-2026.06";
    public bool IsPopulated => true;

    // Annual leave: 20 working days, accrued 1/12 per month worked,
    // carried over to 30 June.
    private static readonly IReadOnlyList<LeaveTypeDef> Catalog =
    [
        new("godisnji_odmor", "1/12_per_month", IsAdditivePool: false, BalanceImpact: "deducts",
            PayRule: "100%", CarryoverRule: "to_30_june", MinDaysPerYear: 20),
        new("placeno_odsustvo", "fixed", false, "deducts", "100%", "none", 5),
        new("bereavement", "per_event", IsAdditivePool: true, BalanceImpact: "additive",
            PayRule: "100%", CarryoverRule: "none", MinDaysPerYear: 5),
        new("blood_donation", "per_event", true, "additive", "100%", "none", 2),
        // Sick leave paid at 65% or 100% depending on reason and day index.
        new("bolovanje", "per_event", IsAdditivePool: false, BalanceImpact: "none",
            PayRule: "65_or_100_by_reason_and_day_index", CarryoverRule: "none", MinDaysPerYear: 0),
    ];

    /// <summary>
    /// Ignores asOf; the same catalog applies on every date.
    /// </summary>
    public IReadOnlyList<LeaveTypeDef> LeaveTypes(DateOnly asOf) => Catalog;
    /// <summary>
    /// Created once per pack instance and shared by all callers of that instance.
    /// </summary>
    public IHolidayCalendarStrategy HolidayCalendar { get; } = new RsHolidayCalendar();
    public IWorkingTimeCalculator WorkingTime { get; } = new RsWorkingTimeCalculator();
    public IPerDiemCalculator PerDiem { get; } = new RsPerDiemCalculator();
}
