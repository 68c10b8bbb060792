namespace ValraVan.Plugin.Abstractions.Dispatch;

/// <summary>
/// Marker interface for domain events flowing through the plugin pipeline.
/// </summary>
public interface IPluginEvent
{
    /// <summary>
    /// Names the plugin that raised the event.
    /// </summary>
    string PluginName { get; }
}
