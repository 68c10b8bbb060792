namespace Dispatch.Modules;

/// <summary>
/// Determines whether a module runs in-process or as a remote process.
/// </summary>
public interface IModuleTopologyProvider
{
    /// <summary>
    /// Keyed by the module's runtime type, not by its name.
    /// </summary>
    ModuleTopology GetTopology(Type moduleType);
}
