/*
 * Enumerates manifest operations as unnamed string pairs, read through Item1 and Item2.
 */
namespace ValraVan.Application.Abstractions.Actions;

public interface IPluginManifestOps
{
    IEnumerable<(string, string)> All();
}
