using ValraVan.RegionPacks.Abstractions;

namespace ValraVan.RegionPacks.Rs;

/// <summary>
/// Serbian service-trip daily allowance (dnevnica za sluzbeno putovanje u
/// zemlji). The full-day rate differs by sector (state vs. private).
/// </summary>
public sealed class RsPerDiemCalculator : IPerDiemCalculator
{
    /// <summary>Full-day rates: 150 din (state), 300 din (commercial).</summary>
    private const decimal StateSectorFullDayRsd = 150m;
    private const decimal PrivateSectorFullDayRsd = 300m;

    public PerDiemResult Compute(DateTime departureUtc, DateTime returnUtc, bool isStateSector)
    {
        var totalHours = (returnUtc - departureUtc).TotalHours;
        // A zero-length trip or a return before departure pays nothing.
        if (totalHours <= 0) return new PerDiemResult(0, 0, 0m, "RSD");

        var fullDays = (int)Math.Floor(totalHours / 24d);
        var remainderHours = totalHours - fullDays * 24d;
        // A remainder over 12 hours counts as a full day; 8-12 hours as a half day.
        var days = fullDays + (remainderHours > 12d ? 1 : 0);
        var halfDays = remainderHours is >= 8d and <= 12d ? 1 : 0;

        var fullDayRsd = isStateSector ? StateSectorFullDayRsd : PrivateSectorFullDayRsd;
        // For example 30 hours private sector gives 1 day plus a 6-hour remainder, which pays 300;
        // 34 hours gives 1 day and 1 half day, which pays 450.
        var total = days * fullDayRsd + halfDays * (fullDayRsd / 2);
        return new PerDiemResult(days, halfDays, total, "RSD");
    }
}
