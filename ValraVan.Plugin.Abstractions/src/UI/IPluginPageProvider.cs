namespace ValraVan.Plugin.Abstractions.UI;

/// <summary>
/// Server-side contract for plugins that contribute pages.
/// </summary>
public interface IPluginPageProvider
{
    /// <summary>
    /// Lists the pages this plugin contributes.
    /// </summary>
    IReadOnlyList<PluginPageDefinition> GetPages();
}
