using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Manifest;
using System.Reflection;

namespace ValraVan.Plugin.Host;

/// <summary>
/// Responsible for a plugin registry and a plugin loader.
/// Used by the host to resolve plugins at runtime.
/// </summary>
public interface IPluginHost : IPluginRegistry
{
	/// <summary>Gets the plugin loader for dynamic plugin management.</summary>
	IPluginLoader Loader { get; }
}

/// <summary>
/// ManifestRegistered is raised by RegisterManifest; the other values describe load state changes.
/// </summary>
public enum PluginLoaderChangeType
{
	Loaded,
	Unloaded,
	Reloaded,
	ManifestRegistered
}

/// <summary>
/// Loads and manages plugins dynamically from native DLLs or Lua scripts.
/// </summary>
public interface IPluginLoader
{
	/// <summary>
	/// Loads a native plugin from a DLL file.
	/// </summary>
	/// <param name="assemblyPath">Path to the DLL containing the plugin.</param>
	/// <param name="cancellationToken">Cancellation token.</param>
	/// <returns>The loaded plugin instance.</returns>
	Task<IPlugin> LoadNativePluginAsync(string assemblyPath, CancellationToken cancellationToken = default);

	/// <summary>
	/// Loads a scripted plugin from a Lua file.
	/// </summary>
	/// <param name="scriptPath">Path to the Lua script file.</param>
	/// <param name="cancellationToken">Cancellation token.</param>
	/// <returns>The loaded plugin instance.</returns>
	Task<IPlugin> LoadScriptedPluginAsync(string scriptPath, CancellationToken cancellationToken = default);

	/// <summary>
	/// Unloads a plugin by name.
	/// </summary>
	/// <param name="pluginName">The plugin name to unload.</param>
	/// <param name="cancellationToken">Cancellation token.</param>
	/// <returns>True if successfully unloaded, false if plugin not found.</returns>
	Task<bool> UnloadPluginAsync(string pluginName, CancellationToken cancellationToken = default);

	/// <summary>
	/// Reloads a plugin (unload + load).
	/// </summary>
	/// <param name="pluginName">The plugin name to reload.</param>
	/// <param name="sourcePath">New source path (or existing path if unchanged).</param>
	/// <param name="cancellationToken">Cancellation token.</param>
	/// <returns>The reloaded plugin instance.</returns>
	Task<IPlugin> ReloadPluginAsync(string pluginName, string sourcePath, CancellationToken cancellationToken = default);

	/// <summary>
	/// Discovers and loads all plugins from a directory.
	/// Supports subdirectory structure: plugins/{PluginName}/{PluginName}.dll
	/// and plugins/{PluginName}/{PluginName}.lua
	/// </summary>
	/// <param name="pluginsDirectory">Directory containing plugin assemblies/scripts.</param>
	/// <param name="cancellationToken">Cancellation token.</param>
	/// <returns>Number of plugins loaded.</returns>
	Task<int> DiscoverPluginsAsync(string pluginsDirectory, CancellationToken cancellationToken = default);

	/// <summary>
	/// Gets all currently loaded plugins.
	/// </summary>
	/// <returns>Read-only list of loaded plugin metadata.</returns>
	IReadOnlyList<PluginMetadata> GetLoadedPlugins();

	/// <summary>
	/// Gets a loaded plugin by name.
	/// </summary>
	/// <param name="name">Plugin name.</param>
	/// <returns>The plugin instance, or null if not found.</returns>
	IPlugin? GetPlugin(string name);

	/// <summary>
	/// Checks if a plugin is currently loaded.
	/// </summary>
	bool HasPlugin(string name);

	/// <summary>
	/// Enables hot-reload monitoring on a plugins directory.
	/// Recursively watches all subdirectories for new/changed/deleted DLLs.
	/// </summary>
	void EnableHotReload(string pluginsDirectory);

	/// <summary>
	/// Disables hot-reload monitoring.
	/// </summary>
	void DisableHotReload();

	/// <summary>Returns the <see cref="PluginManifest"/> for the named plugin, or null if not found.</summary>
	PluginManifest? GetManifest(string pluginName);

	/// <summary>
	/// Returns the effective signing key resolved for the assembly's plugin,
	/// or null if none applies.
	/// </summary>
	string? GetEffectiveKeyForAssembly(Assembly assembly);

	/// <summary>
	/// Registers or updates the <see cref="PluginManifest"/> for a plugin.
	/// Raises <see cref="PluginsChanged"/> with <see cref="PluginLoaderChangeType.ManifestRegistered"/>.
	/// </summary>
	void RegisterManifest(string pluginName, PluginManifest manifest);

	/// <summary>Raised whenever a plugin is loaded, unloaded, or reloaded.</summary>
	event EventHandler<PluginLoaderChangedEventArgs>? PluginsChanged;

	/// <summary>
	/// Raises <see cref="PluginsChanged"/> from outside the loader.
	/// </summary>
	void NotifyPluginsChanged(PluginLoaderChangeType type, string? pluginName);
}
