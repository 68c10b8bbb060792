/*
 * Provides a region pack with identity only: the jurisdiction code given to the constructor, a
 * version derived from it, and a false populated flag, while all four content members throw
 * RegionPackNotPopulatedException naming that code.
 */
using ValraVan.RegionPacks.Abstractions;

namespace ValraVan.RegionPacks.Stub;

/// <summary>US/EU placeholder. Content-free and never populated; every content
/// member throws <see cref="RegionPackNotPopulatedException"/>.</summary>
public sealed class StubRegionPack(string jurisdictionCode) : IRegionPack
{
    public string JurisdictionCode { get; } = jurisdictionCode;
    /// <summary>
    /// For example, code "US" gives "US-stub".
    /// </summary>
    public string PackVersion => $"{JurisdictionCode}-stub";
    public bool IsPopulated => false;

    /// <summary>
    /// These members throw instead of returning empty content, so callers should check IsPopulated
    /// first.
    /// </summary>
    public IReadOnlyList<LeaveTypeDef> LeaveTypes(DateOnly asOf) => throw new RegionPackNotPopulatedException(JurisdictionCode);
    public IHolidayCalendarStrategy HolidayCalendar => throw new RegionPackNotPopulatedException(JurisdictionCode);
    public IWorkingTimeCalculator WorkingTime => throw new RegionPackNotPopulatedException(JurisdictionCode);
    public IPerDiemCalculator PerDiem => throw new RegionPackNotPopulatedException(JurisdictionCode);
}
