namespace ValraVan.UI.Abstractions.Services;

/// <summary>Reads the effective value of a plugin configuration key (DB override falling back to appsettings).</summary>
public interface IUiPluginConfigService
{
    /// <summary>
    /// Always yields a string; a database override for the key wins over the appsettings value for
    /// the same plugin.
    /// </summary>
    Task<string> GetEffectiveValueAsync(string pluginKey, string configKey, CancellationToken cancellationToken = default);
}
