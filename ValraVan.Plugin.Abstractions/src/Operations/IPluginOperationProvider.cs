/*
 * Contract through which a plugin lists the operation names it supports.
 */
namespace ValraVan.Plugin.Abstractions.Operations;

public interface IPluginOperationProvider
{
    IReadOnlyList<string> GetOperations();
}
