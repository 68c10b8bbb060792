/*
 * Returns bridge snapshots synchronously as a read-only list.
 */
namespace ValraVan.Application.Abstractions;

public interface IBridgeInspector
{
    IReadOnlyList<BridgeSnapshot> Snapshot();
}
