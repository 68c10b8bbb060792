namespace Dispatch.Modules;

/// <summary>
/// Hosts and manages the lifecycle of all registered Dispatch.IO modules.
/// </summary>
public interface IModuleHost
{
    IReadOnlyDictionary<string, ModuleState> GetModuleStates();
    ModuleState GetModuleState(string moduleName);
    Task StartModuleAsync(string moduleName, CancellationToken ct = default);
    Task StopModuleAsync(string moduleName, CancellationToken ct = default);
    /// <summary>
    /// States come from ModuleState; a failure during a lifecycle step leaves the module Faulted.
    /// </summary>
    Task RestartModuleAsync(string moduleName, CancellationToken ct = default);
}
