using System;
using System.Collections.Generic;

namespace ValraVan.RegionPacks.Abstractions
{
    /// <summary>
    /// One jurisdiction's statutory content, identified by its jurisdiction code and pack version.
    /// </summary>
    public interface IRegionPack
    {
        /// <summary>
        /// Together with PackVersion this identifies the pack, matching the code and version
        /// columns of region_packs.
        /// </summary>
        string JurisdictionCode { get; }    // region_packs.code
        string PackVersion { get; }         // region_packs.version
        /// <summary>
        /// False for a stub pack, whose regulatory members throw RegionPackNotPopulatedException
        /// instead of returning zeros.
        /// </summary>
        bool IsPopulated { get; }

        /// <summary>Leave types that apply as of `asOf`.</summary>
        IReadOnlyList<LeaveTypeDef> LeaveTypes(DateOnly asOf);

        IHolidayCalendarStrategy HolidayCalendar { get; }
        IWorkingTimeCalculator WorkingTime { get; }
        IPerDiemCalculator PerDiem { get; }
    }
}
