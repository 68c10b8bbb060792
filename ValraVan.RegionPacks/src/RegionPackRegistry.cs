using ValraVan.RegionPacks.Abstractions;
using ValraVan.RegionPacks.Rs;

namespace ValraVan.RegionPacks;

/// <summary>
/// The sealed set of shipped region packs, each registered at compile time (no
/// dynamic discovery). RS is the populated pack; US/EU are placeholder stubs.
/// The provider resolves a worker's jurisdiction through <see cref="TryGet"/>.
/// </summary>
public sealed class RegionPackRegistry : IRegionPackRegistry
{
    private readonly Dictionary<string, IRegionPack> _packs;

    public RegionPackRegistry()
    {
        IRegionPack[] shipped =
        [
            new RsRegionPack(),
            new Stub.StubRegionPack("US"),
            new Stub.StubRegionPack("EU"),
        ];
        // ToDictionary throws on a duplicate code, so two packs sharing a jurisdiction differing
        // only in case fail at construction.
        _packs = shipped.ToDictionary(p => p.JurisdictionCode, StringComparer.OrdinalIgnoreCase);
        // Keeps the shipped order, unlike the dictionary, so callers listing codes see RS, US, EU.
        JurisdictionCodes = shipped.Select(p => p.JurisdictionCode).ToArray();
    }

    public IReadOnlyList<string> JurisdictionCodes { get; }

    public bool TryGet(string jurisdictionCode, out IRegionPack pack)
    {
        // Null, empty or whitespace codes return false before the lookup, which would throw on
        // null; matching ignores case.
        if (!string.IsNullOrWhiteSpace(jurisdictionCode)
            && _packs.TryGetValue(jurisdictionCode, out var found))
        {
            pack = found;
            return true;
        }
        // On false the out value is null despite the non-nullable type; read it only after a true
        // result.
        pack = null!;
        return false;
    }
}
