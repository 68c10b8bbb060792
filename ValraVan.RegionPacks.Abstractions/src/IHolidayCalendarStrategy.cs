using System;
using System.Collections.Generic;

namespace ValraVan.RegionPacks.Abstractions
{
    /// <summary>
    /// One jurisdiction's public holiday rules. Both span methods take inclusive bounds at each
    /// end, so a single-day span counts that day.
    /// </summary>
    public interface IHolidayCalendarStrategy
    {
        /// <summary>True when `day` is a public holiday; identifies which one.</summary>
        bool IsHoliday(DateOnly day, out string holidayCode);

        /// <summary>The date on which a holiday falling on `nominal` is observed.</summary>
        DateOnly ObservedDate(DateOnly nominal);

        /// <summary>Working days from `fromInclusive` through `toInclusive`.</summary>
        int WorkingDaysBetween(DateOnly fromInclusive, DateOnly toInclusive);

        /// <summary>The actual working days in that span, in order.</summary>
        IReadOnlyList<DateOnly> WorkingDays(DateOnly fromInclusive, DateOnly toInclusive);

        /// <summary>Pay multiplier applied to hours worked on a holiday.</summary>
        decimal HolidayWorkedPremiumMultiplier { get; }
    }
}
