namespace ValraVan.Plugin.Host.Storage;

/// <summary>
/// Database password. The address lives in plugin config, not in the secret.
/// </summary>
public sealed record PluginDbSecret()
{
    /// <summary>Database password.</summary>
    public string Password { get; init; } = string.Empty;
}
