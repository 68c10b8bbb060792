namespace ValraVan.Api.Services;

/// <summary>Isolation used for the plugin publish step (see <see cref="PluginDeploymentOptions.SandboxMode"/>).</summary>
public enum SandboxMode
{
    None,
    SetprivOnly,
    Bwrap
}
