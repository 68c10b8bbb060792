using System.Collections.Generic;

namespace ValraVan.RegionPacks.Abstractions
{
    /// <summary>
    /// Looks packs up by jurisdiction code. A found pack may still be unpopulated, so check
    /// IsPopulated.
    /// </summary>
    public interface IRegionPackRegistry
    {
        /// <summary>False for an unregistered code.</summary>
        bool TryGet(string jurisdictionCode, out IRegionPack pack);

        /// <summary>Every registered code, populated or not.</summary>
        IReadOnlyList<string> JurisdictionCodes { get; }
    }
}
