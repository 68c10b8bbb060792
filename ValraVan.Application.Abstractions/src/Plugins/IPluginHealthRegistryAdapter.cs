namespace ValraVan.Application.Abstractions.Plugins;

/// <summary>
/// Edge view of the running plugin host. Returns the assemblies the host process has loaded
/// right now (current generation only - drained zombies don't appear here).
/// </summary>
public interface IPluginHealthRegistryAdapter
{
    /// <summary>
    /// Shows only the current generation of loaded assemblies.
    /// </summary>
    Task<IReadOnlyList<LoadedPluginSnapshot>> GetLoadedAsync(CancellationToken ct);
}
