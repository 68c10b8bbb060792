using ValraVan.RegionPacks.Abstractions;

namespace ValraVan.RegionPacks.Rs;

/// <summary>
/// Serbia's state and religious holidays. Work on a holiday carries a 110%
/// premium multiplier. A fixed-date state holiday falling on Sunday is
/// observed on the next working day.
/// </summary>
public sealed class RsHolidayCalendar : IHolidayCalendarStrategy
{
    public decimal HolidayWorkedPremiumMultiplier => 1.10m;

    public bool IsHoliday(DateOnly day, out string holidayCode)
    {
        holidayCode = FixedStateHolidayCode(day) ?? ReligiousHolidayCode(day);
        return holidayCode is not null;
    }

    public DateOnly ObservedDate(DateOnly nominal)
    {
        // Only fixed-date state holidays move; religious holidays and Saturday holidays keep their
        // nominal date.
        if (nominal.DayOfWeek != DayOfWeek.Sunday || FixedStateHolidayCode(nominal) is null)
            return nominal;
        // Fixed-date holiday on Sunday -> observed the following Monday;
        // if that Monday is itself a holiday keep walking to the next
        // non-holiday working day.
        var observed = nominal.AddDays(1);
        // Walks past weekends and holidays, so Sunday 1 Jan lands on Tuesday 3 Jan, since Monday 2
        // Jan is itself a holiday.
        while (observed.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday || IsHoliday(observed, out _))
            observed = observed.AddDays(1);
        return observed;
    }

    public int WorkingDaysBetween(DateOnly fromInclusive, DateOnly toInclusive)
        => WorkingDays(fromInclusive, toInclusive).Count;

    public IReadOnlyList<DateOnly> WorkingDays(DateOnly fromInclusive, DateOnly toInclusive)
    {
        // A reversed range yields an empty list, so WorkingDaysBetween returns zero rather than a
        // negative count.
        if (toInclusive < fromInclusive) return [];
        // Collect the holidays (post-observance) in range first, so the working-day
        // enumeration below is a single exclusion check per day.
        var holidays = new HashSet<DateOnly>();
        // Scans two days either side of the range because a holiday just before the start can be
        // observed inside it, such as Sunday 15 Feb observed on Tuesday 17 Feb.
        for (var d = fromInclusive.AddDays(-2); d <= toInclusive.AddDays(2); d = d.AddDays(1))
        {
            // Only the observed date is excluded; a moved Sunday holiday removes its Monday or
            // later working day.
            if (IsHoliday(d, out _)) holidays.Add(ObservedDate(d));
        }
        var workingDays = new List<DateOnly>();
        for (var d = fromInclusive; d <= toInclusive; d = d.AddDays(1))
        {
            if (d.DayOfWeek is not (DayOfWeek.Sunday or DayOfWeek.Saturday) && !holidays.Contains(d))
                workingDays.Add(d);
        }
        return workingDays;
    }

    private static string? FixedStateHolidayCode(DateOnly d)
        => (d.Month, d.Day) switch
        {
            (1, 1) => "new_year_1",
            (1, 2) => "new_year_2",
            (2, 15) => "statehood_1",
            (2, 16) => "statehood_2",
            (5, 1) => "labour_1",
            (5, 2) => "labour_2",
            (11, 11) => "armistice",
            _ => null,
        };

    private static string? ReligiousHolidayCode(DateOnly d)
    {
        if (d.Month == 1 && d.Day == 7) return "orthodox_christmas";
        var easter = OrthodoxEasterGregorian(d.Year);
        if (d == easter.AddDays(-2)) return "good_friday";
        if (d == easter) return "orthodox_easter_sunday";
        if (d == easter.AddDays(1)) return "easter_monday";
        return null;
    }

    /// <summary>Meeus's Julian algorithm for Orthodox Easter, then
    /// converted to the Gregorian calendar. Verified:
    /// 2026 -> Apr 12, 2027 -> May 2, 2028 -> Apr 16.</summary>
    public static DateOnly OrthodoxEasterGregorian(int year)
    {
        var a = year % 4;
        var b = year % 7;
        var c = year % 19;
        var d = (19 * c + 15) % 30;
        var e = (2 * a + 4 * b - d + 34) % 7;
        // d+e+114 of 144 gives month 4 and day 20, a Julian April 20.
        var month = (d + e + 114) / 31; // 3 = March, 4 = April
        var day = (d + e + 114) % 31 + 1;
        var julianEaster = new DateOnly(year, month, day);
        // The fixed 13-day offset holds only between 1900 and 2099; years outside that range
        // return a wrong date.
        return julianEaster.AddDays(13); // Julian -> Gregorian, 1900-2099
    }
}
