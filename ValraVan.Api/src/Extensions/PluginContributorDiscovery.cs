using System.Collections.Frozen;
using System.Reflection;
using ValraVan.Plugin.Abstractions;
using Serilog;

namespace ValraVan.Api.Extensions;

/// <summary>
/// Discovers the plugin-owned host-service contributions
/// (<see cref="IPluginServiceContributor"/>) in the plugin assemblies next to
/// the host assembly, and registers each one NOT excluded by
/// <see cref="DisabledPlugins"/> — before the service provider is built.
/// </summary>
public static class PluginContributorDiscovery
{
    /// <summary>
    /// Registers every enabled contributor's host services; returns the
    /// plugin keys that were registered. A plugin disabled by configuration
    /// contributes NO host services at all.
    /// </summary>
    public static IReadOnlyList<string> AddPluginContributions(this WebApplicationBuilder builder)
    {
        // Runs before the service provider is built, so contributors can still add services.
        ArgumentNullException.ThrowIfNull(builder);

        var disabled = DisabledPlugins.From(builder.Configuration);
        var registered = new List<string>();
        foreach (var type in ContributorTypes())
        {
            IPluginServiceContributor contributor;
            try
            {
                // Needs a public parameterless constructor; a failing constructor only skips that
                // contributor and does not stop startup.
                contributor = (IPluginServiceContributor)Activator.CreateInstance(type)!;
            }
            catch (Exception ex) when (ex is MissingMethodException or MemberAccessException or TargetInvocationException)
            {
                Log.Warning(ex,
                    "Plugin contributor {Contributor} could not be created — its services are NOT registered",
                    type.FullName);
                continue;
            }

            // The disabled check needs PluginKey from an instance, so a disabled plugin's
            // contributor is still constructed, but never registers anything.
            if (!DisabledPlugins.Allows(disabled, contributor.PluginKey))
            {
                Log.Information(
                    "Plugin {PluginKey} disabled by configuration — none of its host services are registered",
                    contributor.PluginKey);
                continue;
            }

            contributor.Register(builder.Services, builder.Configuration);
            registered.Add(contributor.PluginKey);
        }

        Log.Information("Plugin contributors registered: {Contributors}",
            registered.Count > 0 ? string.Join(", ", registered) : "(none)");
        return registered;
    }

    private static IEnumerable<Type> ContributorTypes()
    {
        // Only the host assembly's own directory is searched; subdirectories are not.
        var directory = Path.GetDirectoryName(typeof(PluginContributorDiscovery).Assembly.Location);
        return ContributorTypesIn(directory);
    }

    /// <summary>
    /// Every concrete contributor type in the assemblies matching
    /// <c>*.Plugin.*.dll</c> in <paramref name="directory"/>, ordered by full
    /// name. Assemblies that cannot be loaded are skipped with a warning.
    /// </summary>
    internal static IEnumerable<Type> ContributorTypesIn(string directory)
    {
        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
        {
            return Array.Empty<Type>();
        }

        var assemblies = new List<Type>();
        // Ordinal sorting makes load order the same on every platform and file system.
        foreach (var file in Directory.GetFiles(directory, "*.Plugin.*.dll")
                                      .OrderBy(x => x, StringComparer.Ordinal))
        {
            Assembly assembly;
            try
            {
                // Load by name first; fall back to loading by path.
                assembly = Assembly.Load(AssemblyName.GetAssemblyName(file));
            }
            catch (Exception ex) when (ex is FileLoadException or FileNotFoundException)
            {
                try { assembly = Assembly.LoadFrom(file); }
                catch (Exception ex2) when (ex2 is BadImageFormatException or FileLoadException or FileNotFoundException)
                {
                    Warn(file, ex2);
                    continue;
                }
            }
            catch (BadImageFormatException ex)
            {
                Warn(file, ex);
                continue;
            }

            try
            {
                assemblies.AddRange(assembly.GetTypes()
                    .Where(t => t is { IsClass: true, IsAbstract: false }
                                && typeof(IPluginServiceContributor).IsAssignableFrom(t)));
            }
            catch (ReflectionTypeLoadException ex)
            {
                // When some types fail to load, the ones that loaded are kept, and the null
                // entries are dropped by OfType.
                assemblies.AddRange(ex.Types
                    .OfType<Type>()
                    .Where(t => t is { IsClass: true, IsAbstract: false }
                                && typeof(IPluginServiceContributor).IsAssignableFrom(t)));
            }
        }

        // Sorted by full type name, so registration order, where a later registration can override
        // an earlier one, does not depend on file order.
        return assemblies.OrderBy(t => t.FullName, StringComparer.Ordinal);
    }

    private static void Warn(string file, Exception ex)
    {
        Log.Warning(ex,
            "Plugin assembly {File} is present but could not be loaded, so any contributor in it is ignored. It is not resolvable by name (absent from the host's deps.json) and loading it by path failed too.",
            Path.GetFileName(file));
    }
}
