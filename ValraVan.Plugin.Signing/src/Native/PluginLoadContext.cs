/*
 * Loads a plugin assembly and its dependencies into a collectible load context named after the
 * plugin file, so the plugin's private dependencies come from its own folder. Assembly names
 * starting with a shared prefix are taken from the default context when an assembly of that exact
 * name is already loaded there, so plugin and host use one copy of those types. Any other name is
 * resolved to a path by the plugin's dependency resolver. Native libraries are looked up through
 * the same resolver.
 */
using System.Reflection;
using System.Runtime.Loader;

namespace ValraVan.Plugin.Host.Native;

/// <summary>
/// Isolated AssemblyLoadContext for plugin assemblies.
/// Each plugin gets its own context for dependency isolation.
/// </summary>
public sealed class PluginLoadContext : AssemblyLoadContext
{
    private readonly AssemblyDependencyResolver _resolver;
    /// <summary>
    /// Case-insensitive set of the built-in prefixes plus any given by the caller; duplicates
    /// collapse.
    /// </summary>
    private readonly HashSet<string> _sharedAssemblyPrefixes;

    /// <summary>
    /// Creates a new plugin load context.
    /// </summary>
    /// <param name="pluginPath">Path to the plugin assembly</param>
    /// <param name="sharedAssemblyPrefixes">Assembly name prefixes that should be loaded from the default context</param>
    public PluginLoadContext(string pluginPath, IEnumerable<string>? sharedAssemblyPrefixes = null)
        : base(Path.GetFileNameWithoutExtension(pluginPath),isCollectible: true)
    {
        if (string.IsNullOrWhiteSpace(pluginPath))
        {
            throw new ArgumentException("Plugin path cannot be null or empty", nameof(pluginPath));
        }

        if (!File.Exists(pluginPath))
        {
            throw new FileNotFoundException($"Plugin assembly not found: {pluginPath}", pluginPath);
        }

        _resolver = new AssemblyDependencyResolver(pluginPath);

        _sharedAssemblyPrefixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ValraVan.Plugin.Abstractions",
            "System",
            "Microsoft",
            "netstandard",
            "mscorlib",
            "Newtonsoft.Json",
            "System.Text.Json",
            "Serilog",
            "FluentValidation"
        };

        if (sharedAssemblyPrefixes != null)
        {
            foreach (var prefix in sharedAssemblyPrefixes)
            {
                _sharedAssemblyPrefixes.Add(prefix);
            }
        }
    }

    protected override Assembly? Load(AssemblyName assemblyName)
    {
        var name = assemblyName.Name;
        if (name == null)
        {
            return null;
        }

        foreach (var prefix in _sharedAssemblyPrefixes)
        {
            if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                // Only an assembly the default context already holds is reused; nothing is loaded
                // into it here.
                var loadedAssembly = AssemblyLoadContext.Default.Assemblies
                    .FirstOrDefault(a => string.Equals(a.GetName().Name, name, StringComparison.OrdinalIgnoreCase));

                if (loadedAssembly != null)
                {
                    return loadedAssembly;
                }
                // The first matching prefix settles it: if the default context lacks the assembly,
                // the plugin's own resolver is tried instead of checking other prefixes.
                break;
            }
        }

        var assemblyPath = _resolver.ResolveAssemblyToPath(assemblyName);
        if (assemblyPath != null)
        {
            return LoadFromAssemblyPath(assemblyPath);
        }

        // Null lets the runtime fall back to the default context.
        return null;
    }

    protected override nint LoadUnmanagedDll(string unmanagedDllName)
    {
        var libraryPath = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
        if (libraryPath != null)
        {
            return LoadUnmanagedDllFromPath(libraryPath);
        }

        // Zero hands the lookup back to the runtime's default native probing.
        return IntPtr.Zero;
    }
}
