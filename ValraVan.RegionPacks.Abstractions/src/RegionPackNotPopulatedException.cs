using System;

namespace ValraVan.RegionPacks.Abstractions
{
    /// <summary>
    /// Thrown when a ZZ stub pack is asked for a regulatory value. ZZ is the pipeline-test jurisdiction —
    /// reaching asserted data through it means a jurisdiction routing bug upstream, so the failure is
    /// loud and typed rather than a silent zero.
    /// </summary>
    public sealed class RegionPackNotPopulatedException : Exception
    {
        /// <summary>
        /// The jurisdiction code of the stub pack that was asked for data, so the failing route can
        /// be traced.
        /// </summary>
        public string JurisdictionCode { get; }

        public RegionPackNotPopulatedException(string jurisdictionCode)
            : base($"Region pack '{jurisdictionCode}' is not populated.")
        {
            JurisdictionCode = jurisdictionCode;
        }
    }
}
