using System;

namespace ValraVan.Plugin.Host.Sandbox;

/// <summary>
/// Thrown when a plugin attempts to resolve a host service outside its
/// declared namespace boundaries. Naming the violation explicitly is the
/// whole point of fail-loud resolution — a plugin that hits this exception
/// is buggy or malicious, and the message tells the operator exactly which
/// type was probed and what the safe alternative is.
/// </summary>
public sealed class PluginSandboxViolationException : InvalidOperationException
{
    /// <summary>
    /// Message combines all three values so a single log line names the plugin, the type it asked
    /// for and where to go instead.
    /// </summary>
    public PluginSandboxViolationException(
        string pluginKey,
        string forbiddenType,
        string safeAlternative)
        : base($"Plugin '{pluginKey}' attempted to resolve forbidden host type '{forbiddenType}'. " +
               $"This type is not available inside the per-plugin sandbox. " +
               $"Use {safeAlternative} instead.")
    {
        // Values are also exposed as properties so callers can react to them without parsing the
        // message.
        PluginKey = pluginKey;
        ForbiddenType = forbiddenType;
        SafeAlternative = safeAlternative;
    }

    public string PluginKey { get; }
    public string ForbiddenType { get; }
    public string SafeAlternative { get; }
}
