/*
 * Credential object that reports its own validity and gives a masked view.
 */
namespace ValraVan.Plugin.Abstractions;

public interface IPluginCredentials
{
    bool IsValid();
    object GetMaskedView();
}
