using System.Reflection;
using ValraVan.Application.Abstractions.Actions;
using ValraVan.Plugin.Abstractions;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Actions;

/// <summary>
/// GENERATED intake: per loaded plugin assembly, reflection-discovers a <c>GeneratedActionProvider</c>
/// and returns its <see cref="IActionProvider"/>. Discovery is by CONVENTION (fully-qualified type name
/// within each plugin assembly), so there is no compile dependency on the generated type; a plugin
/// without it simply contributes nothing generated. Missing type ⇒ skip with a debug log only.
/// </summary>
public sealed class GeneratedActionProviderSource : IPluginActionSource
{
    private IPluginRegistry _registry;
    private ILogger<GeneratedActionProviderSource> _logger;
    /// <summary>Fully-qualified type name looked up in each plugin assembly.</summary>
    private const string GeneratedProviderTypeName = "ValraVan.Generated.Actions.GeneratedActionProvider";

    public GeneratedActionProviderSource(
        IPluginRegistry registry,
        ILogger<GeneratedActionProviderSource> logger)
    {
        _registry = registry;
        _logger = logger;
    }

    /// <summary>One generated provider per plugin assembly that exposes it; deduped by assembly so a shared/multi-plugin assembly is not double-registered.</summary>
    public IReadOnlyList<IActionProvider> GetProviders()
    {
        var providers = new List<IActionProvider>();
        var seenAssemblies = new HashSet<Assembly>();
        foreach (var metadata in _registry.GetPlugins())
        {
            // A plugin can be listed yet unavailable; it is skipped instead of failing the whole
            // discovery.
            var plugin = _registry.GetPlugin(metadata.Name);
            if (plugin is null)
            {
                _logger.LogDebug(
                    "Plugin {Plugin} listed but GetPlugin returned null; skipping (likely mid-unload).", metadata.Name);
                continue;
            }

            var asm = plugin.GetType().Assembly;
            // Dedup happens before lookup, so a later plugin on a shared assembly is skipped even
            // if the first failed to instantiate.
            if (!seenAssemblies.Add(asm)) continue; // one assembly can back several plugins

            try
            {
                // throwOnError false turns a missing type into null; load faults still reach the
                // catch.
                var type = asm.GetType(GeneratedProviderTypeName, throwOnError: false);
                if (type is null)
                {
                    _logger.LogDebug("No generated action provider in {Assembly} (plugin {Plugin}).", asm.GetName().Name, metadata.Name);
                    continue; // generator not run, or a non-emit bundle
                }

                // Requires a public parameterless constructor; a new instance is created on every
                // GetProviders call.
                if (System.Activator.CreateInstance(type) is IActionProvider provider)
                {
                    providers.Add(provider);
                    continue;
                }

                _logger.LogWarning(
                    "Type {Type} in {Assembly} is not an IActionProvider; plugin {Plugin}'s typed actions are skipped.",
                    GeneratedProviderTypeName, asm.GetName().Name, metadata.Name);
            }
            catch (System.Exception ex)
            {
                // Failures are isolated per assembly so one broken plugin does not drop the
                // others' providers.
                _logger.LogError(ex,
                    "Failed to instantiate the generated action provider in {Assembly} (plugin {Plugin}); skipping it.",
                    asm.GetName().Name, metadata.Name);
            }
        }

        return providers;
    }
}
