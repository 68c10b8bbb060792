using ValraVan.Application.Abstractions.Plugins;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Manifest;
using ValraVan.Plugin.Host;

namespace ValraVan.Api.Services;

/// <summary>
/// Default credential-check: looks up the plugin's manifest by name and
/// queries the credentials resolver for existing credentials. Plugins without
/// declared fields are considered "configured" by default — they have
/// nothing to fill in.
/// </summary>
public sealed class PluginCredentialsCheck : IPluginCredentialsCheck
{
    private readonly IUserCredentialResolver _resolver;
    private readonly IPluginLoader           _loader;

    public PluginCredentialsCheck(IUserCredentialResolver resolver, IPluginLoader loader)
    {
        _resolver = resolver;
        _loader   = loader;
    }

    public async Task<bool> IsConfiguredAsync(string pluginKey, ScopeContext scope, CancellationToken ct)
    {
        // Missing manifests and loader errors both come back as null here, so they count as ready
        // instead of failing the check.
        var manifest = SafeGetManifest(pluginKey);
        // Plugins without a manifest, or without any declared credential
        // fields, don't need to be configured — consider them ready.
        if (manifest is null || manifest.CredentialFields is null || manifest.CredentialFields.Count == 0)
            return true;

        try
        {
            // Only existence is checked for this scope and key. Whether every declared field is
            // filled in is not checked here.
            return await _resolver.ExistsAsync(scope, pluginKey, ct);
        }
        catch
        {
            // Resolver unreachable / DB error → conservative: assume not
            // configured so the user gets the Configure prompt instead of
            // a confusing workflow failure.
            return false;
        }
    }

    /// <summary>
    /// Swallows every exception from the loader, so an unknown name or a broken manifest reads as
    /// "no manifest".
    /// </summary>
    private PluginManifest? SafeGetManifest(string name)
    {
        try { return _loader.GetManifest(name); }
        catch { return null; }
    }
}
