/*
 * Reports InProcess for every module type, without reading any configuration.
 */
namespace Dispatch.Modules;

internal sealed class InProcessModuleTopologyProvider : IModuleTopologyProvider
{
    public ModuleTopology GetTopology(Type moduleType) => ModuleTopology.InProcess;
}
