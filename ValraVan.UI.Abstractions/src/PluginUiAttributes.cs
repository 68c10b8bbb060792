namespace ValraVan.UI.Abstractions;

/// <summary>Marks a <c>ValraVan.Plugin.*.UI</c> assembly as a plugin UI the host's router scans for pages.</summary>
[AttributeUsage(AttributeTargets.Assembly)]
public sealed class PluginUiAssemblyAttribute(string pluginKey) : Attribute
{
    /// <summary>Key of the plugin the assembly belongs to.</summary>
    public string PluginKey { get; } = pluginKey;
}

/// <summary>Marks the component a plugin UI assembly shows in the sidebar for its plugin.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class PluginSidebarComponentAttribute(string pluginKey) : Attribute
{
    /// <summary>Key of the plugin whose sidebar entry the component renders.</summary>
    public string PluginKey { get; } = pluginKey;
}
