namespace ValraVan.Plugin.Abstractions.Dispatch;

/// <summary>
/// The plugin the invocation names is currently disabled by the operator (Plugins Manager, ADR-003). A
/// disabled plugin's entry points are unreachable via every adapter — this is typed distinctly from
/// both a plugin's own business exception and a consent decline (M2-010.4).
/// </summary>
public sealed class PluginDisabledException : Exception
{
    /// <summary>
    /// The name is stored as given and is embedded in the message, so diagnostics and the text both
    /// carry the same identity.
    /// </summary>
    public PluginDisabledException(string pluginName)
        : base($"Plugin '{pluginName}' is disabled.")
    {
        PluginName = pluginName;
    }

    /// <summary>The disabled plugin's friendly identity, for host-side diagnostics / telemetry.</summary>
    public string PluginName { get; }
}
