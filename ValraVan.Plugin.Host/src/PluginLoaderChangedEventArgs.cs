namespace ValraVan.Plugin.Host;

/// <summary>Payload of <see cref="IPluginLoader.PluginsChanged"/>: what changed and for which plugin.</summary>
public sealed class PluginLoaderChangedEventArgs : EventArgs
{
    public PluginLoaderChangeType ChangeType { get; init; }

    /// <summary>The plugin concerned; null when the change is not tied to one plugin.</summary>
    public string? PluginName { get; init; }
}
