namespace ValraVan.Plugin.Linear;

/// <summary>
/// Configuration consumed by <see cref="LinearPlugin" />. Read from the
/// standard <c>Plugins:linear</c> configuration section via <c>PluginRegistration.SectionName</c>.
/// </summary>
public sealed class LinearPluginOptions
{
    /// <summary>
    /// Workspace (organization) root used to construct item links, e.g.
    /// <c>https://linear.app/acme</c>. Optional.
    /// </summary>
    public string WorkspaceUrl { get; set; }
}
