using System;

namespace ValraVan.RegionPacks.Abstractions
{
    /// <summary>
    /// Per-diem auto-fill logic. Separate from a region pack's statutory content.
    /// </summary>
    public interface IPerDiemCalculator
    {
        /// <summary>
        /// Takes departure and return as UTC instants rather than dates, and the state-sector flag
        /// selects a separate rate set.
        /// </summary>
        PerDiemResult Compute(DateTime departureUtc, DateTime returnUtc, bool isStateSector);
    }
}
